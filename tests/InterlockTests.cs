/*
 * Checks that an interlocked mode list starts with an empty Current and holds the last mode passed
 * to setMode; the test class passes itself as the owner.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace Tests
{
    public class InterlockTests : ICPLLCOwner
    {
        [Fact]
        public void CurrentIsTheLastModeSet()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice { Name = "Modes", coverType = "Mode" }, "Mode", 3);
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Heat");
            list.setMode("Cool");
            Assert.Equal("Cool", list.Current);
        }
    }
}
