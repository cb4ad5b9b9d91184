using System.IO.Ports;
using System.Text;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// A barcode scanner on a serial port: each code it sends, ended by CR or LF, is raised on the
/// synchronization context Start was called on (the window's), as if typed there.
/// </summary>
public sealed class SerialBarcodeScanner(ErpSerialDeviceSettings settings) : IDisposable
{
    private SerialPort? _port;
    private SynchronizationContext? _context;
    private volatile bool _disposed;

    public event EventHandler<string>? CodeReceived;
    public event EventHandler<Exception>? ReadFailed;

    public void Start()
    {
        if (string.IsNullOrWhiteSpace(settings.PortName)) throw new InvalidOperationException("A porta do scanner não está configurada.");
        _context = SynchronizationContext.Current;
        _port = new(settings.PortName, settings.BaudRate) { ReadTimeout = 500 };
        _port.Open();
        // Mono raises no DataReceived events, so a background thread reads the port.
        new Thread(Read) { IsBackground = true, Name = "Scanner " + settings.PortName }.Start();
    }

    private void Read()
    {
        StringBuilder code = new();
        byte[] buffer = new byte[256];
        while (!_disposed)
        {
            int count;
            try { count = _port!.Read(buffer, 0, buffer.Length); }
            catch (TimeoutException) { continue; }
            catch (Exception exception)
            {
                if (!_disposed) Raise(() => ReadFailed?.Invoke(this, exception));
                return;
            }
            foreach (char character in Encoding.ASCII.GetString(buffer, 0, count))
            {
                if (character is not ('\r' or '\n')) { code.Append(character); continue; }
                string scanned = code.ToString().Trim();
                code.Clear();
                if (scanned.Length > 0) Raise(() => CodeReceived?.Invoke(this, scanned));
            }
        }
    }

    private void Raise(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => { if (!_disposed) action(); }, null);
    }

    public void Dispose()
    {
        _disposed = true;
        _port?.Dispose();
    }
}
