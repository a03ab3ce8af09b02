/*
 * Parses a "font|colour" setting into a System.Drawing font and colour, so either part may be left
 * empty.
 */
using System.Drawing;

namespace Briteza.Base.DataHandler
{
    public static class FontColorHelper
    {
        /// <summary>
        /// 解析字体颜色设置“字体|颜色”：字体为FontConverter格式（如“宋体, 12pt, style=Bold”），颜色为HTML格式（如“#FF0000”、“Red”）
        /// </summary>
        /// <param name="_strFontColor">字体颜色设置</param>
        /// <param name="_font">字体，为空或无法识别时为null</param>
        /// <param name="_color">颜色，为空时为Color.Empty</param>
        public static void String2FontColor(string _strFontColor, out Font _font, out Color _color)
        {
            // The count of 2 splits at the first '|' only. Null becomes "", which gives a single
            // empty part.
            string[] arrFontColor = (_strFontColor ?? "").Split(new char[] { '|' }, 2);
            _font = null;
            if (!string.IsNullOrWhiteSpace(arrFontColor[0]))
            {
                try
                {
                    // A font text the converter rejects leaves the font null instead of failing
                    // the whole setting.
                    _font = new FontConverter().ConvertFromInvariantString(arrFontColor[0]) as Font;
                }
                catch
                {
                    _font = null;
                }
            }
            // Without a '|' the colour is Empty, and an empty colour part, as in "Arial, 10pt|",
            // gives Empty too. Colour text that FromHtml cannot read makes the call throw.
            _color = arrFontColor.Length > 1 ? ColorTranslator.FromHtml(arrFontColor[1].Trim()) : Color.Empty;
        }
    }
}
