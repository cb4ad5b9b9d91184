namespace Zenvitor.PosFarmacia.Adv;

/// <summary>
/// ADV reference tables the till checks against: payers (9-digit PayerCode), cancellation and
/// invoice-update reasons. Replace with the table ADV publishes when it changes.
/// </summary>
public static class AdvReferenceValues
{
    public static IReadOnlyDictionary<string, string> Payers { get; } = new Dictionary<string, string>
    {
        ["500000001"] = "Seguradora A",
        ["500000002"] = "Seguradora B"
    };

    public static IReadOnlyDictionary<string, string> CancellationReasons { get; } = new Dictionary<string, string>
    {
        ["01"] = "Erro de registo",
        ["02"] = "Desistência do beneficiário",
        ["03"] = "Alteração da prescrição",
        ["04"] = "Pedido duplicado"
    };

    public static IReadOnlyList<string> UpdateReasons { get; } = ["01", "02", "03"];
}
