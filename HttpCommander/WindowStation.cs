using System;

namespace HttpCommander
{
    /// <summary>
    /// Environment.UserInteractive is false for a service without desktop interaction.
    /// </summary>
    internal static class WindowStation
    {
        /// <summary>Whether the process runs in a visible (interactive) window station.</summary>
        internal static bool IsInteractive()
        {
            return Environment.UserInteractive;
        }
    }
}
