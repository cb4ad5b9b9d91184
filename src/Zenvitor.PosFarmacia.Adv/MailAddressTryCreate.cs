/*
 * Gives MailAddress a static TryCreate that returns false and a null result instead of throwing
 * FormatException or ArgumentException; a null address also returns false.
 */
using System.Net.Mail;

namespace Zenvitor.PosFarmacia.Adv;

/// <summary>MailAddress.TryCreate (.NET 5+), which net48 lacks, for AdvValidation.</summary>
internal static class MailAddressTryCreate
{
    extension(MailAddress)
    {
        public static bool TryCreate(string? address, out MailAddress? result)
        {
            try { result = new MailAddress(address!); return true; }
            catch (Exception exception) when (exception is FormatException or ArgumentException) { result = null; return false; }
        }
    }
}
