using System;

namespace NetumModule
{
    /// <summary>
    /// Data received from a device: a scan, a reply or a notification value.
    /// </summary>
    public class ReceiveEventArgs<T> : EventArgs
    {
        public ReceiveEventArgs(T data)
        {
            Data = data;
        }
        public T Data { get; }
    }
}
