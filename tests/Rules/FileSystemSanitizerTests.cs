/*
 * Each row is a name and its sanitized form: < > : " / \ | ? * and a tab become underscores, outer
 * spaces and trailing dots go, and "..", "" or null give the fallback.
 */
using NorveLin.QuavavanFramework.Utils;
using Xunit;

namespace Tests.Rules;

public class FileSystemSanitizerTests
{
    [Theory]
    [InlineData("Bob", "Bob")]
    [InlineData("a<b>c:d\"e/f\\g|h?i*j", "a_b_c_d_e_f_g_h_i_j")]
    [InlineData("tab\there", "tab_here")]
    [InlineData("  name. . ", "name")]
    [InlineData("..", "fb")]
    [InlineData("", "fb")]
    [InlineData(null, "fb")]
    public void ReplacesWhatAnyPlatformRefusesAndFallsBackWhenNothingIsLeft(string? value, string expected)
    {
        Assert.Equal(expected, FileSystemSanitizer.Sanitize(value, "fb"));
    }
}
