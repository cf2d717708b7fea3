using System;
using System.Linq;

namespace HttpCommander
{
    public static class HexEncoding
    {
        /// <summary>Whether the text is made of hexadecimal digits only (the form of an anonymous file key).</summary>
        public static bool InHexFormat(string text)
        {
            // Null or empty text is not a key. Uri.IsHexDigit accepts 0-9, a-f and A-F.
            return !string.IsNullOrEmpty(text) && text.All(Uri.IsHexDigit);
        }
    }
}
