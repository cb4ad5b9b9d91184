/*
 * Sends WhatsApp messages off the UI thread, one after another in the order queued. A number that
 * can't be a WhatsApp number is refused at once with the reason; a failed send happens after the
 * caller has moved on, so it goes to the diagnostics log under the caller's context.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public static class WhatsAppBackgroundSender
{
    private static readonly object Gate = new();
    private static Task _queue = Task.CompletedTask;

    public static bool TryQueue(ZenvitorWhatsAppService service, string? phone, string text, string context, out string error)
    {
        string number;
        try { number = ZenvitorWhatsAppService.NormalizePhone(phone); }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return false;
        }
        error = "";
        lock (Gate)
            _queue = _queue.ContinueWith(async _ =>
            {
                try { await service.SendTextAsync(number, text).ConfigureAwait(false); }
                catch (Exception ex) { AppDiagnostics.Log(ex, "WhatsApp: " + context); }
            }, TaskScheduler.Default).Unwrap();
        return true;
    }
}
