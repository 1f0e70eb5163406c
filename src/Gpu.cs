/*
 * Holds the identity of one detected card: its vendor, name, device and subsystem IDs, and its
 * driver version. It derives a PCI ID and a one-line display string from these fields.
 */
namespace NVSlim
{
    internal sealed class Gpu
    {
        public string Vendor = "nvidia";                 //  "nvidia" or "amd"
        public string Name;
        public string DeviceId;
        public string SubSys;                           //  subsystem ID from PNP
        public string PnpId;
        public string DriverVersion;
        public bool Manual;                             //  chosen by the user
        public string PciId
        {
            // Any vendor other than "amd" gets 10DE; for example, "amd" with DeviceId "73BF" gives
            // "1002:73BF".
            get { return (Vendor == "amd" ? "1002:" : "10DE:") + DeviceId; }  //  10DE / 1002 are the PCI vendor IDs
        }
        public bool IsAmd
        {
            get { return Vendor == "amd"; }
        }
        public override string ToString()
        {
            // DriverVersion must be non-null here. A version is shown first; otherwise a manually
            // chosen card shows nothing, and any other card shows a missing-driver note for its
            // vendor.
            string state = DriverVersion.Length > 0 ? ", driver " + DriverVersion : Manual ? "" :
                           IsAmd ? ", no AMD driver" : ", no NVIDIA driver";
            return Name + "  [" + PciId + state + "]";
        }
    }
}
