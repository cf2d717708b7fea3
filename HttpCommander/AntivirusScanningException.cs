/*
 * Exception that Scan throws when the antivirus scanner exits with a nonzero code; it only carries
 * a message.
 */
using System;

namespace HttpCommander
{
    public sealed class AntivirusScanningException : Exception
    {
        #region Ctor
        
        public AntivirusScanningException() :
            base()
        {
        }
        public AntivirusScanningException(string message):
            base(message)
        {
        }

        #endregion
    }
}
