/*
 * Keeps the customer pole display (the POS options' line display) showing the sale: the last line
 * with its amount and the amount to pay, or the till's title while no sale is open. The display is
 * written in the background, one command after the other, so a slow or missing port never holds
 * the screen; its failures go to the diagnostics log.
 */
using System.Globalization;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class LineDisplayController : IDisposable
{
    private readonly AccessErpPosSettingsManager _settings;
    private readonly string _title;
    private ILineDisplay? _display;
    private Task _queue = Task.CompletedTask;
    private LineDisplayRow[] _shown = [];

    public LineDisplayController(AccessErpPosSettingsManager settings, string title)
    {
        _settings = settings;
        _title = title;
        Reload();
    }

    /// <summary>Reads the display's settings again and reopens it on its port.</summary>
    public void Reload()
    {
        ErpSerialDeviceSettings device = _settings.Read().LineDisplay;
        Close();
        if (!device.Enabled || string.IsNullOrWhiteSpace(device.PortName)) return;
        ILineDisplay display = _display = new SerialLineDisplay(device);
        Enqueue(() => display.OpenAsync());
        Show(null);
    }

    public void Show(Account? account)
    {
        if (_display is not { } display) return;
        var line = account?.Lines.LastOrDefault(value => !value.IsRemoved);
        // The amount to pay is the one the sales screen shows: the total less the co-payment.
        decimal due = Math.Max(0m, (account?.Total ?? 0m) - (account?.Participation?.Amount ?? 0m));
        LineDisplayRow[] rows = line is null
            ? [new(_title), new(account is null ? "" : Row("TOTAL", due))]
            : [new(Row(line.Description, line.Total)), new(Row("TOTAL", due))];
        if (rows.SequenceEqual(_shown)) return;
        _shown = rows;
        Enqueue(() => display.ShowAsync(rows));
    }

    /// <summary>"TOTAL" and 1234.5 give "TOTAL       1 234,50", the text cut so the amount fits.</summary>
    private static string Row(string text, decimal amount)
    {
        string value = amount.ToString("N2", CultureInfo.CurrentCulture);
        int room = Math.Max(0, SerialLineDisplay.Columns - value.Length - 1);
        return (text.Length > room ? text.Substring(0, room) : text).PadRight(room + 1) + value;
    }

    private void Enqueue(Func<Task> command) => _queue = _queue.ContinueWith(async _ =>
    {
        try { await command(); }
        catch (Exception exception) { AppDiagnostics.Log(exception, "Visor de linha"); }
    }).Unwrap();

    private void Close()
    {
        if (_display is not { } display) return;
        _display = null;
        _shown = [];
        Enqueue(() => display.DisposeAsync().AsTask());
    }

    public void Dispose()
    {
        Close();
        _queue.Wait(TimeSpan.FromSeconds(3));
    }
}
