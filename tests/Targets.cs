using NUnit.Framework;

namespace NVSlim.Tests
{
    // The --pci path that carries builds for another card when no card is detected.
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
    }
}
