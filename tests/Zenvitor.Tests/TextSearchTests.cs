/*
 * Checks accent- and case-insensitive matching and how null text behaves.
 */
using Xunit;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.Tests;

public class TextSearchTests
{
    [Fact]
    public void MatchesIgnoringAccentsAndCase()
    {
        Assert.True(TextSearch.Contains("Pão de Açúcar", "pao de acucar"));
        Assert.False(TextSearch.Contains(null, "x"));
        // Null text still matches a whitespace-only query, though not "x".
        Assert.True(TextSearch.Contains(null, " "));
    }
}
