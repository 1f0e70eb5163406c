/*
 * Holds one card's identity, driver, bus, clock and API-support fields as plain data.
 */

namespace NVSlim
{
    /// <summary>
    /// Details of one graphics card, plus which compute and graphics APIs it supports.
    /// </summary>
    internal sealed class GpuDetails
    {
        public string Vendor = "";
        /// <summary>
        /// Every string starts empty rather than null, so callers can read them without null
        /// checks.
        /// </summary>
        public string Name = "", PnpId = "", DeviceId = "", SubVendor = "", SubSys = "", Revision = "";
        public string BiosVersion = "", DriverVersion = "", DriverDate = "", Signature = "";
        public string BusInterface = "", MemorySize = "", ReBar = "";
        public string GpuClock = "", MemClock = "", BoostClock = "";
        public string DefaultClock = "", DefaultMem = "", DefaultBoost = "";

        public bool OpenCL, Cuda, Vulkan, PhysX;   //  API flags
        /// <summary>
        /// These three flags start true, while the four flags above start false.
        /// </summary>
        public bool DirectCompute = true, DirectML = true, OpenGL = true;
        public ChipSpec Spec;
        public string ClassKey;
        /// <summary>
        /// Wherever this object is shown as text, only the card's name appears.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
