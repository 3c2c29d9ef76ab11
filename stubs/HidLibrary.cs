// Stand-in for the USB HID library that src/ imports as NetumModule.HidLibrary, and for the HID
// devices themselves: no HID library is served by a registry here and these machines have no HID
// hardware. A device is a HidDevice made with its path, ids, serial-number bytes and an answer
// function, put in and taken out with HidDevices.Plug and HidDevices.Unplug.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NetumModule.HidLibrary
{
    public enum DeviceMode
    {
        NonOverlapped = 0,
        Overlapped = 1
    }

    [Flags]
    public enum ShareMode
    {
        Exclusive = 0,
        ShareRead = 1,
        ShareWrite = 2
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            Wait,
            NotConnected
        }
    }

    public class HidDeviceAttributes
    {
        public int VendorId { get; internal set; }
        public int ProductId { get; internal set; }
    }

    public class HidReport
    {
        public byte ReportId { get; set; }
        public byte[] Data { get; set; }
        public HidDeviceData.ReadStatus ReadStatus { get; internal set; }
    }

    public static class HidDevices
    {
        static readonly List<HidDevice> plugged = new List<HidDevice>();

        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            lock (plugged)
                return plugged.Where(x => x.Attributes.VendorId == vendorId && productIds.Contains(x.Attributes.ProductId)).ToList();
        }

        public static HidDevice GetDevice(string devicePath)
        {
            lock (plugged)
                return plugged.FirstOrDefault(x => x.DevicePath == devicePath);
        }

        /// <summary>Puts the device in, raising Inserted while MonitorDeviceEvents is on.</summary>
        public static void Plug(HidDevice device)
        {
            lock (plugged)
                plugged.Add(device);
            device.SetPlugged(true);
        }

        /// <summary>Takes the device out: waiting reads end with NotConnected, then Removed is raised.</summary>
        public static void Unplug(HidDevice device)
        {
            lock (plugged)
                plugged.Remove(device);
            device.SetPlugged(false);
        }
    }

    public class HidDevice
    {
        public const int ReportLength = 64;

        public delegate void InsertedEventHandler();
        public delegate void RemovedEventHandler();
        public delegate void ReadReportCallback(HidReport report);

        readonly byte[] serialNumber;
        readonly Func<byte[], byte[]> answer;
        readonly Queue<byte[]> input = new Queue<byte[]>();
        readonly Queue<TaskCompletionSource<HidReport>> reads = new Queue<TaskCompletionSource<HidReport>>();
        bool plugged;
        bool open;

        /// <param name="answer">bytes the program sent (64) → bytes the device sends back, or null for none</param>
        public HidDevice(string devicePath, int vendorId, int productId, byte[] serialNumber, Func<byte[], byte[]> answer)
        {
            DevicePath = devicePath;
            Attributes = new HidDeviceAttributes { VendorId = vendorId, ProductId = productId };
            this.serialNumber = serialNumber;
            this.answer = answer;
        }

        public string DevicePath { get; }
        public HidDeviceAttributes Attributes { get; }
        public bool IsOpen => open;
        public bool IsConnected => plugged;
        public bool MonitorDeviceEvents { get; set; }
        public event InsertedEventHandler Inserted;
        public event RemovedEventHandler Removed;

        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode)
        {
            lock (input)
            {
                open = true;
                Pump();
            }
        }

        public void CloseDevice()
        {
            lock (input)
            {
                open = false;
                EndReads(HidDeviceData.ReadStatus.Wait);
            }
        }

        public HidReport CreateReport() => new HidReport();

        public bool WriteReport(HidReport report)
        {
            byte[] reply;
            lock (input)
            {
                if (!plugged || !open) return false;
                reply = answer(Pad(report.Data));
            }
            if (reply != null) Send(reply);
            return true;
        }

        /// <summary>Sends bytes of the device's own, such as scan data, as one input report.</summary>
        public void Send(byte[] data)
        {
            lock (input)
            {
                input.Enqueue(Pad(data));
                Pump();
            }
        }

        public void ReadReport(ReadReportCallback callback)
        {
            Read().ContinueWith(t => callback(t.Result));
        }

        public HidReport ReadReportSync(byte reportId)
        {
            return Read().Result;
        }

        public bool ReadSerialNumber(out byte[] data)
        {
            data = serialNumber;
            return plugged;
        }

        internal void SetPlugged(bool value)
        {
            lock (input)
            {
                plugged = value;
                if (value) Pump();
                else EndReads(HidDeviceData.ReadStatus.NotConnected);
            }
            if (!MonitorDeviceEvents) return;
            if (value) Inserted?.Invoke();
            else Removed?.Invoke();
        }

        Task<HidReport> Read()
        {
            var read = new TaskCompletionSource<HidReport>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (input)
            {
                reads.Enqueue(read);
                Pump();
            }
            return read.Task;
        }

        // Hands queued input reports to waiting reads, one to one, while the device is in and open.
        void Pump()
        {
            while (plugged && open && input.Count > 0 && reads.Count > 0)
                reads.Dequeue().SetResult(new HidReport { Data = input.Dequeue(), ReadStatus = HidDeviceData.ReadStatus.Success });
        }

        void EndReads(HidDeviceData.ReadStatus status)
        {
            while (reads.Count > 0)
                reads.Dequeue().SetResult(new HidReport { Data = new byte[ReportLength], ReadStatus = status });
        }

        static byte[] Pad(byte[] data)
        {
            var report = new byte[ReportLength];
            Array.Copy(data, report, Math.Min(data.Length, ReportLength));
            return report;
        }
    }
}
