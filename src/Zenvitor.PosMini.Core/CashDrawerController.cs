using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Zenvitor.PosMini.Core;

/// <summary>
/// Opens the cash drawer: its command bytes go straight to the drawer's serial port, or, when the
/// drawer hangs off the receipt printer, to that printer as a raw job through the print system
/// (CUPS, where the till runs under Mono), which passes them on untouched.
/// </summary>
public static class CashDrawerController
{
    public static void Open(CashDrawerSettings settings)
    {
        settings.Validate();
        byte[] command = settings.Command();
        if (settings.Mode == CashDrawerConnectionMode.Serial)
        {
            using SerialPort port = new(settings.PortName, settings.BaudRate) { WriteTimeout = 3000 };
            port.Open();
            port.Write(command, 0, command.Length);
            return;
        }
        string printer = settings.PrinterName.Length > 0 ? settings.PrinterName
            : Marshal.PtrToStringAnsi(cupsGetDefault()) ?? throw new InvalidOperationException("Não existe impressora predefinida para a gaveta.");
        int job = cupsCreateJob(IntPtr.Zero, printer, "Gaveta", 0, IntPtr.Zero);
        if (job == 0 || cupsStartDocument(IntPtr.Zero, printer, job, "Gaveta", "application/vnd.cups-raw", 1) != HttpContinue
            || cupsWriteRequestData(IntPtr.Zero, command, (IntPtr)command.Length) != HttpContinue || cupsFinishDocument(IntPtr.Zero, printer) != 0)
            throw new InvalidOperationException($"A impressora {printer} não aceitou o comando da gaveta: {Marshal.PtrToStringAnsi(cupsLastErrorString())}");
    }

    private const int HttpContinue = 100;
    [DllImport("libcups")] private static extern IntPtr cupsGetDefault();
    [DllImport("libcups")] private static extern IntPtr cupsLastErrorString();
    [DllImport("libcups")] private static extern int cupsCreateJob(IntPtr http, string name, string title, int optionCount, IntPtr options);
    [DllImport("libcups")] private static extern int cupsStartDocument(IntPtr http, string name, int job, string document, string format, int last);
    [DllImport("libcups")] private static extern int cupsWriteRequestData(IntPtr http, byte[] buffer, IntPtr length);
    [DllImport("libcups")] private static extern int cupsFinishDocument(IntPtr http, string name);
}
