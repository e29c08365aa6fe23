using System.IO;
using Mini_Me_Calibration;
using MiniMeFirmwareTool;
using Xunit;

namespace MiniMe.Tests
{
    public class FirmwareToolTests
    {
        [Fact]
        public void BundledImageIsThePlaceholder()
        {
            HexFileReader hfr = new HexFileReader(new StreamReader(new MemoryStream(Resource1.firmware)), 0x4000);

            Assert.Equal(0x4000, hfr.Start_Address);
            Assert.Equal(0x4000, hfr.Data.Length);
            Assert.Equal("1.002", hfr.Version);
            Assert.Equal("PLACEHOLDER", hfr.BuildID);
            Assert.Equal("Jan 01 2000 00:00:00", hfr.BuildTime);
        }
    }
}
