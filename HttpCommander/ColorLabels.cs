/*
 * Provides fixed colors for normal, warning and error text, plus an extension that renders any
 * Color as a CSS rgb() string with alpha dropped, e.g. Color.Orange gives "rgb(255,165,0)".
 */
using System.Drawing;

namespace HttpCommander
{
    public static class ColorLabels
    {
        static readonly string rgbTemplate = "rgb({0},{1},{2})";

        public static readonly Color Normal = Color.Black;
        public static readonly Color Warning = Color.Orange;
        public static readonly Color Error = Color.Red;

        public static string ToHtml(this Color color)
        {
            return string.Format(rgbTemplate, color.R, color.G, color.B );
        }        
    }
}
