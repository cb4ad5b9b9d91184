/*
 * Declares the payment screen's visual roles and keypad key roles, plus the contract through which
 * its controls receive a palette and a role.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Zenvitor.PosGourmet.WinForms;

internal enum PaymentVisualRole
{
    Background,
    BackgroundAlt,
    Surface,
    Secondary,
    Brand,
    Primary,
    Danger,
    Positive,
    Total
}

internal interface IPaymentVisualControl
{
    void ApplyPalette(PaymentVisualPalette palette, PaymentVisualRole role);
}

internal enum PaymentKeyRole
{
    Number,
    Exact,
    Danger,
    Primary
}
