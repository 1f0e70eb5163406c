using NUnit.Framework;

namespace NVSlim.Tests
{
    // Graphics cards: the --pci path that carries builds for another card when no card is detected,
    // and the GPU info window's spec lookup.
    public class Targets
    {
        [Test]
        public void ManualPciIdAcceptsDeviceIdsAndRejectsOthers()
        {
            var g = Hardware.Manual("2684");
            Assert.IsNotNull(g);
            Assert.IsTrue(g.Manual);
            Assert.IsNull(Hardware.Manual("zz"));
            Assert.IsNull(Hardware.Manual(""));
        }

        [Test]
        public void WindowsDriverVersionBecomesNvidiaVersion()
        {
            Assert.AreEqual("560.94", Hardware.NvidiaVersion("32.0.15.6094"));
        }

        [Test]
        public void SpecIsTheLongestWholeWordModelInTheName()
        {
            Assert.AreEqual("RTX 4070 Ti SUPER", GpuInfo.FindSpec("NVIDIA GeForce  RTX 4070 Ti SUPER").Model);
            Assert.AreEqual("AD102", GpuInfo.FindSpec("NVIDIA GeForce RTX 4090").Chip);
            Assert.IsNull(GpuInfo.FindSpec("RTX 40700"));
        }
    }
}
