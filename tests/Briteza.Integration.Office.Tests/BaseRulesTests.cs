/*
 * Checks edge cases of FontColorHelper.String2FontColor, which reads a "font|colour" setting, and
 * of CommonFunction.ConvertToBool.
 */
using System.Drawing;
using Briteza.Base.DataHandler;
using Xunit;

namespace Briteza.Integration.Office.Tests
{
    /// <summary>The Briteza.Base rules that no job test reaches.</summary>
    public class BaseRulesTests
    {
        [Fact]
        public void SignatureSettings_UnreadableOrMissingPartsGiveNoFontOrColour()
        {
            Font font;
            Color color;

            // A size that is not a number yields no font, yet the colour after the bar is still
            // read.
            FontColorHelper.String2FontColor("宋体, abc|Red", out font, out color);
            Assert.Null(font);
            Assert.Equal(Color.Red.ToArgb(), color.ToArgb());

            // With no bar there is no colour, but the style text still makes the font bold.
            FontColorHelper.String2FontColor("DejaVu Serif, 12pt, style=Bold", out font, out color);
            Assert.Equal(new object[] { "DejaVu Serif", 12f, true }, new object[] { font.Name, font.Size, font.Bold });
            Assert.True(color.IsEmpty);

            Assert.False(CommonFunction.ConvertToBool(null));
            Assert.False(CommonFunction.ConvertToBool("yes"));
        }
    }
}
