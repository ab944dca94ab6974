using System.Globalization;
using NorveLin.QuavavanFramework;
using Xunit;

namespace Tests.Rules;

public class InvariantLogMessageTests
{
    [Fact]
    public void FormatsInTheInvariantCultureWhateverTheLocale()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var message = new InvariantLogMessage(4, 3);
            message.AppendLiteral("at ");
            message.AppendFormatted(1.5f);
            message.AppendLiteral(" / ");
            message.AppendFormatted(1234.25);
            message.AppendFormatted<string>(null);
            Assert.Equal("at 1.5 / 1234.25", message.ToString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
