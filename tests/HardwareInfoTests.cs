using Xunit;

namespace TelroLix.Tests
{
    public class HardwareInfoTests
    {
        [Fact]
        public void HashIsMd5OfProcessorBiosSystemDiskAndVolumeSerials()
        {
            HardwareInfo hardware = new HardwareInfo();

            // MD5 of "BFEBFBFF000906EA" + "7XK3QM2" + "S3Z2NB0K712345A" + "8A3F1C2E": the processor,
            // the BIOS, the disk that C: lies on and C: itself in the WMI data.
            Assert.Equal("c9e4f79ab42066f68afadfd5a2551be2", hardware.getHardwareHash());
            Assert.Equal("C:", hardware.getValues()["Win32_LogicalDisk:<Name>"]);
        }
    }
}
