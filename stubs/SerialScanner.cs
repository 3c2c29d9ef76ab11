// Stand-in for a scanner or dongle on a serial port: these machines have no serial device. It
// opens a pseudo-terminal, links COM<n> in the current directory to it (where DeviceClient's
// SerialPort opens "COM" + n on Linux), answers what each read brings with its answer function,
// and sends bytes of its own on request.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs
{
    public sealed class SerialScanner : IDisposable
    {
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int close(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)]
        static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)]
        static extern int poll(ref PollFd fds, nuint count, int timeout);

        readonly Func<byte[], byte[]> answer;
        readonly int master;
        readonly int slave;
        readonly Thread thread;
        volatile bool disposed;

        /// <param name="answer">bytes that one read brings → bytes the device sends back, or null for none</param>
        public SerialScanner(int comPort, Func<byte[], byte[]> answer)
        {
            this.answer = answer;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            var slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave side open keeps the master readable while the program's port is closed.
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            PortName = "COM" + comPort;
            File.Delete(PortName);
            File.CreateSymbolicLink(PortName, slavePath);
            thread = new Thread(Answer) { IsBackground = true };
            thread.Start();
        }

        public string PortName { get; }

        /// <summary>Sends bytes of the device's own, such as scan data.</summary>
        public void Send(byte[] data)
        {
            write(master, data, data.Length);
        }

        void Answer()
        {
            var buffer = new byte[4096];
            var fd = new PollFd { Fd = master, Events = POLLIN };
            while (!disposed)
            {
                if (poll(ref fd, 1, 100) <= 0) continue;
                var count = read(master, buffer, buffer.Length);
                if (count <= 0) continue;
                var reply = answer(buffer.AsSpan(0, (int)count).ToArray());
                if (reply != null) Send(reply);
            }
        }

        public void Dispose()
        {
            disposed = true;
            thread.Join();
            File.Delete(PortName);
            close(slave);
            close(master);
        }
    }
}
