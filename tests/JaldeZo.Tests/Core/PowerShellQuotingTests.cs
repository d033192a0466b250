using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Core;

/// <summary>
/// QuoteLiteral must wrap text in single quotes, double every straight or curly single quote, and
/// throw on a line break.
/// </summary>
public sealed class PowerShellQuotingTests
{
    [Fact]
    public void QuotesAreDoubledAndControlCharactersRefused()
    {
        Assert.Equal("'it''s ‘‘x‘‘'", PowerShellQuoting.QuoteLiteral("it's ‘x‘"));
        Assert.Throws<ArgumentException>(() => PowerShellQuoting.QuoteLiteral("a\nb"));
    }
}
