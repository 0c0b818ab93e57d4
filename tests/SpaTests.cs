using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The driver as a host runs it, against the spa stand-in on a free loopback port.
    /// </summary>
    public class SpaTests
    {
        /// <summary>
        /// Returns true as soon as the condition holds, checking every 50 ms, and false once it
        /// still fails after the given seconds.
        /// </summary>
        internal static bool waitFor(Func<bool> condition, int seconds = 5)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        static SOLNOTECPoolPartValue value(SOLNOTECBaseDevice controller, string id, string name)
        {
            // Searches the controller's own parts and each pool's parts. Single throws unless
            // exactly one part has the id and exactly one of its values has the name.
            SOLNOTECPoolController capability = controller.Capabilities.poolController;
            return capability.parts.Concat(capability.pools.SelectMany(pool => pool.Capabilities.pool.parts))
                .Single(device => device.ID == id).Capabilities.poolPart.values.Single(v => v.name == name);
        }

        static SOLNOTECBaseDevice connect(SOLNOTECBalboa spa, StandInSpa stand, ConcurrentQueue<bool> updates = null)
        {
            SOLNOTECBaseDevice added = null;
            // Both callbacks are set before Start so the first add and update are caught, and each
            // update records availability so the tests can follow a drop and a return.
            spa.onAdd = controller => added = controller;
            spa.onUpdate = controller => updates?.Enqueue(controller.isAvailable);
            spa.Start("127.0.0.1", stand.Port);
            Assert.True(waitFor(() => added != null));
            return added;
        }

        [Fact]
        public void PublishesThePoolController()
        {
            using StandInSpa stand = new StandInSpa(0, 0, false, 0);
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            SOLNOTECBaseDevice controller = connect(spa, stand);
            SOLNOTECPoolController capability = controller.Capabilities.poolController;
            Assert.Equal(new[] { "Pump 1", "Pump 2", "Blower", "Light", "Mister", "Aux 1", "Pump Circulation", "Hold" }, capability.parts.Select(part => part.Name));
            Assert.Equal(new[] { "Off", "Low", "High" }, value(controller, "Pump1", "Speed").available);
            SOLNOTECPool pool = Assert.Single(capability.pools).Capabilities.pool;
            Assert.Equal(SOLNOTECPoolType.Spa, pool.type);
            Assert.Equal(new[] { "SpaHeater", "SpaFilterPump" }, pool.parts.Select(part => part.ID));
            Assert.Equal(("BP-STAND", "M112", "00:15:27:5A:0B:17"), (controller.Model, controller.FirmwareVersion, spa.MAC));
            SOLNOTECPoolPartValue target = value(controller, "SpaHeater", "Target");
            Assert.Equal((100.0, 70.0, 104.0), (target.rangeValue, target.range.min, target.range.max));
            Assert.Equal(new TimeSpan(8, 30, 0), spa.FilterCycles.Start2);
        }

        [Fact]
        public void UpdatesOnlyWhenTheStatusChanges()
        {
            using StandInSpa stand = new StandInSpa(0, 0, false, 0);
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            ConcurrentQueue<bool> updates = new ConcurrentQueue<bool>();
            SOLNOTECBaseDevice controller = connect(spa, stand, updates);
            stand.lights[0] = true;
            Assert.True(waitFor(() => updates.Count == 1 && value(controller, "Light1", "On/Off").isOn));
            // At one status frame a second, 2.5 seconds bring at least two more unchanged frames,
            // and the test expects no further update from them.
            Thread.Sleep(2500);
            Assert.Single(updates);
        }

        [Fact]
        public void ControlsTheSpaFromTheHost()
        {
            using StandInSpa stand = new StandInSpa(0, 0, true, 0);
            stand.heatMode = 2;
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            SOLNOTECBaseDevice controller = connect(spa, stand);
            value(controller, "Pump1", "Speed").onSetText("High");
            value(controller, "SpaHeater", "Mode").onSetText("Rest");
            // The spa is in Celsius, so 38.5 degrees is 77 in half degrees, the target asserted
            // below.
            value(controller, "SpaHeater", "Target").onSetNumber(38.5);
            SOLNOTECPoolPartValue light = value(controller, "Light1", "On/Off");
            light.onSetOn(true);
            Assert.True(waitFor(() => light.isOn));
            // The light is already on, so the expected state after 1.5 seconds shows this request
            // must not toggle it off.
            light.onSetOn(true);
            Thread.Sleep(1500);
            Assert.Equal((2, 0, 77, true), (stand.pumps[0], stand.heatMode, stand.target, stand.lights[0]));
        }

        [Fact]
        public void SetsTheSpaClock()
        {
            using StandInSpa stand = new StandInSpa(0, 0, false, 30);
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            connect(spa, stand);
            Assert.True(waitFor(() => Math.Abs((stand.Clock - DateTime.Now).TotalMinutes) < 2));
        }

        [Fact]
        public void MarksUnavailableAndReconnects()
        {
            StandInSpa stand = new StandInSpa(0, 0, false, 0);
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            ConcurrentQueue<bool> updates = new ConcurrentQueue<bool>();
            SOLNOTECBaseDevice controller = connect(spa, stand, updates);
            int port = stand.Port;
            stand.Dispose();
            // LastOrDefault(true) treats an empty queue as available, so the wait ends only on a
            // recorded false.
            Assert.True(waitFor(() => updates.LastOrDefault(true) == false));
            Assert.False(controller.Capabilities.poolController.pools[0].Capabilities.pool.parts[0].isAvailable);
            using StandInSpa again = new StandInSpa(port, 0, false, 0);
            Assert.True(waitFor(() => updates.Last(), 12));
            Assert.True(controller.Capabilities.poolController.parts.All(part => part.isAvailable));
            again.Dispose();
            Assert.True(waitFor(() => updates.Last() == false));
            using StandInSpa statusOnly = new StandInSpa(port, 0, false, 0) { answersConfiguration = false };
            // A spa that answers only with status frames is still expected to bring the controller
            // back within 12 seconds.
            Assert.True(waitFor(() => updates.Last(), 12));
        }

        [Fact]
        public void ReportsAnInvalidAddress()
        {
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            bool invalid = false;
            spa.onInvalidIP = () => invalid = true;
            // The assertion follows Start directly with no wait, so onInvalidIP is expected to
            // have run before Start returns.
            spa.Start("not-an-address");
            Assert.True(invalid);
        }
    }
}
