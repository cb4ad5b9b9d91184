/*
 * Text layout of printed tickets. The operational unit label names what a ticket belongs to
 * ("Mesa" in the restaurant, "Venda" at the pharmacy counter); each program sets it at start-up.
 */
namespace Zenvitor.PosGourmet.WinForms;

public static class TextTicketLayout
{
    public static string OperationalUnitLabel { get; private set; } = "Mesa";

    public static void UseOperationalUnitLabel(string label) => OperationalUnitLabel = label;
}
