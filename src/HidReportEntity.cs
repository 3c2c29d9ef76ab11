/*
 * Holds a device name, report id, vendor id and product ids; ToString gives the vendor id in hex,
 * so 1234 shows as VID:4D2.
 */
namespace ScanProcess
{
    public class HidReportEntity
    {
        public string Name { get; set; }
        public byte ReportId { get; set; }
        public int VendorId { get; set; }
        public int[] SupportedDevices { get; set; }
        public override string ToString()
        {
            return string.Format("VID:{0}", VendorId.ToString("X"));
        }
    }
}
