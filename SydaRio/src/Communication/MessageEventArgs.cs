using System;

namespace SydaRio.Communication
{
    /// <summary>
    /// Carries one message line for the log.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
