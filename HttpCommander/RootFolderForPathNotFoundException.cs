/*
 * Exception carrying the path whose root folder was not found; as a NullReferenceException subtype
 * it is also caught by handlers for that type.
 */
using System;

namespace HttpCommander
{
    public sealed class RootFolderForPathNotFoundException : NullReferenceException
    {
        const string tmplEng = "Root folder for path \"{0}\" not found.";

        public string Path { get; private set; }

        public RootFolderForPathNotFoundException(string path)
        {
            Path = path;
        }

        public override string Message
        {
            get
            {
                // The message is built once and cached: the localized template is used when both
                // lookup and formatting succeed, otherwise the English one; a null Path shows as
                // null.
                if (message != null)
                    return message;

                try
                {
                    message = Utils.LocalizationsManager.GetString("ServerRootFolderNotFound");
                }
                catch
                {
                }

                if (message != null)
                {
                    try
                    {
                        // A template whose placeholders cannot be filled is discarded here.
                        message = String.Format(message, Path ?? "null");
                    }
                    catch
                    {
                        message = null;
                    }
                }

                if (message == null)
                    message = String.Format(tmplEng, Path ?? "null");


                return message;
            }
        }

        private string message;
    }
}
