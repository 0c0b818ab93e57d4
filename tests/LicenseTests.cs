/*
 * Covers a debug switch that follows a flag file under a temporary root, and the home version
 * check, which reads the control system's answer from the CRESTRON_HOMEVERSION variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        [Fact]
        public void DebugFollowsTheFlagFile()
        {
            // A fresh GUID folder means a flag file from any earlier run can't turn the switch on.
            SOLNOTECFileFlag.root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The test expects creating this file to turn the switch on and deleting it to turn it
            // off again.
            string flag = Path.Combine(SOLNOTECFileFlag.root, "SOLNOTEC", typeof(SOLNOTECBalboa).Assembly.GetName().Name);
            List<bool> changes = new List<bool>();
            List<bool> alwaysChanges = new List<bool>();
            List<string> logged = new List<string>();
            using SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECBalboa).Assembly, "Balboa", false) { onChanged = changes.Add };
            using SOLNOTECDebugSwitch always = new SOLNOTECDebugSwitch(typeof(SOLNOTECBalboa).Assembly, "Balboa", true) { onChanged = alwaysChanges.Add };
            debug.Logger.displayMessage = logged.Add;
            debug.Start();
            always.Start();
            // Logged while the switch is off, so the test expects only "while on" to reach
            // displayMessage.
            debug.Log("while off");
            File.WriteAllText(flag, string.Empty);
            // The change is awaited by polling, because the test expects the switch to notice the
            // file later rather than during the write.
            Assert.True(SpaTests.waitFor(() => changes.Count == 1));
            debug.Log("while on");
            File.Delete(flag);
            Assert.True(SpaTests.waitFor(() => changes.Count == 2));
            Assert.Equal(new[] { true, false }, changes);
            Assert.Equal(new[] { "while on" }, logged);
            // The switch built with true is expected to stay on and to report neither file change.
            Assert.Empty(alwaysChanges);
            Assert.True(always.isOn);
        }

        [Fact]
        public void HomeVersionFallsBackUntilTheControlSystemAnswers()
        {
            // With the variable unset, the console answers nothing, and atLeast is expected to
            // return its third argument.
            Environment.SetEnvironmentVariable("CRESTRON_HOMEVERSION", null);
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 0, false));
            // The reply is a header line followed by the version ahead of the comma.
            Environment.SetEnvironmentVariable("CRESTRON_HOMEVERSION", "Version\r\n12.8.4,release 12.8.4");
            Assert.Equal("12.8.4", SOLNOTECHomeVersion.version());
            // 12.8.4 meets 12.8 and 11.9 but not 12.9. Once the control system answers, the
            // fallback true no longer applies, so 13.0 gives false.
            Assert.Equal((true, true, false, false), (SOLNOTECHomeVersion.atLeast(12, 8), SOLNOTECHomeVersion.atLeast(11, 9), SOLNOTECHomeVersion.atLeast(12, 9), SOLNOTECHomeVersion.atLeast(13, 0, true)));
        }
    }
}
