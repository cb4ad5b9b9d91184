/*
 * Exception for invalid or mismatched ADV replies, also catchable as IOException.
 */
using System.IO;

namespace Zenvitor.PosFarmacia.Adv;

public sealed class AdvProtocolException : IOException
{
    public AdvProtocolException(string message) : base(message)
    {
    }
}
