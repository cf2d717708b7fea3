using System;

namespace HttpCommander
{
    /// <summary>A line that a ProcessAsUser wrote to its redirected output or error stream (null at the end).</summary>
    internal class DataReceivedEvent : EventArgs
    {
        internal DataReceivedEvent(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }
    }
}
