/*
 * Checks that Hosts.Unblock drops lines mapping download.nvidia.com hosts, whether a space or a
 * tab separates the fields. Localhost, comments and other nvidia-named hosts are kept in order.
 * The file's earlier contents are restored afterwards, or the file is deleted if there was none.
 */
using System.IO;
using NUnit.Framework;

namespace NVSlim.Tests
{
    // --unblock-hosts removes only the lines that block NVIDIA's download hosts.
    public class HostsTests
    {
        [Test]
        public void UnblockRemovesOnlyTheNvidiaBlock()
        {
            // Hosts.File's folder may not exist in the test environment, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Hosts.File)));
            var before = File.Exists(Hosts.File) ? File.ReadAllText(Hosts.File) : null;
            try
            {
                File.WriteAllLines(Hosts.File, new[] { "127.0.0.1 localhost", "0.0.0.0 us.download.nvidia.com", "# note",
                    "0.0.0.0\tdownload.nvidia.com", "10.0.0.2 nvidia.example" });
                Hosts.Unblock();
                CollectionAssert.AreEqual(new[] { "127.0.0.1 localhost", "# note", "10.0.0.2 nvidia.example" }, File.ReadAllLines(Hosts.File));
            }
            finally
            {
                // Restores the earlier hosts file, or removes the one the test created.
                if (before != null) File.WriteAllText(Hosts.File, before); else File.Delete(Hosts.File);
            }
        }
    }
}
