namespace Zenvitor.PosMini.Core;

public enum CashDrawerConnectionMode
{
    /// <summary>The drawer hangs off the receipt printer, which passes the command on.</summary>
    Printer,
    Serial
}

public sealed class CashDrawerSettings
{
    public bool Enabled { get; set; }
    public CashDrawerConnectionMode Mode { get; set; } = CashDrawerConnectionMode.Printer;
    /// <summary>Empty means the system's default printer.</summary>
    public string PrinterName { get; set; } = "";
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    /// <summary>ESC/POS pulse by default (ESC p 0 25 250).</summary>
    public string CommandHex { get; set; } = "1B 70 00 19 FA";

    /// <summary>The command bytes written to the printer or port.</summary>
    public byte[] Command()
    {
        var hex = new string(CommandHex.Where(value => !char.IsWhiteSpace(value)).ToArray());
        if (hex.Length == 0 || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
            throw new InvalidOperationException("O comando da gaveta deve ter bytes hexadecimais, por exemplo 1B 70 00 19 FA.");
        return Enumerable.Range(0, hex.Length / 2).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
    }

    public void Validate()
    {
        Command();
        if (Mode == CashDrawerConnectionMode.Serial && string.IsNullOrWhiteSpace(PortName))
            throw new InvalidOperationException("Seleccione a porta série da gaveta.");
        if (Mode == CashDrawerConnectionMode.Serial && BaudRate <= 0)
            throw new InvalidOperationException("A velocidade da porta série deve ser superior a zero.");
    }
}
