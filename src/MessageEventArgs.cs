using System;

namespace NetumModule
{
    /// <summary>
    /// A message for the user, with the exception behind it when there is one.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }
        public string Message { get; }
        public Exception Exception { get; }
    }
}
