namespace GalriTor.Office365Sdk
{
    using System;

    /// <summary>
    /// Office 365 file client; common part.
    /// </summary>
    partial class Office365FileClient
    {
        /// <summary>
        /// Get files path prefix.
        /// </summary>
        private const string apiFilesPrefix = "_api/files";

        /// <summary>
        /// Deal with some special symbols.
        /// </summary>
        /// <param name="input">Input string</param>
        /// <returns>Formatted string</returns>
        internal static string PrepareLiteralString(string input)
        {
            if(string.IsNullOrEmpty(input))
            {
                return input;
            }

            return input.Replace(Environment.NewLine,"\\r\\n").Replace("\\","\\\\").Replace("\"","\\\"");
        }
    }
}
