using System.Globalization;
using System.IO.Ports;
using System.Text;
using Zenvitor.PosGourmet.Core.Contracts;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// A customer pole display on a serial port (ESC/POS, two rows of 20 characters): each showing
/// clears it (FF) and writes the rows, each padded to the row width, without accents.
/// </summary>
public sealed class SerialLineDisplay(ErpSerialDeviceSettings settings) : ILineDisplay
{
    public const int Columns = 20;
    private readonly SerialPort _port = new(settings.PortName, settings.BaudRate) { WriteTimeout = 2000 };

    public bool IsOpen => _port.IsOpen;

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        _port.Open();
        return Write("\x1B@");
    }

    public Task ClearAsync(CancellationToken cancellationToken = default) => Write("\f");

    public Task ShowAsync(IReadOnlyList<LineDisplayRow> rows, CancellationToken cancellationToken = default) =>
        Write("\f" + string.Concat(rows.Take(2).Select(row => Plain(row.Text).PadRight(Columns).Substring(0, Columns))));

    private Task Write(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        _port.Write(bytes, 0, bytes.Length);
        return Task.CompletedTask;
    }

    private static string Plain(string text) => new(text.Normalize(NormalizationForm.FormD)
        .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
        .Select(character => char.IsWhiteSpace(character) ? ' ' : character).ToArray());

    public ValueTask DisposeAsync()
    {
        _port.Dispose();
        return default;
    }
}
