using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs inside a private network namespace with only loopback up, as .ci/run runs the tests.
    /// </summary>
    public class DiscoveryTests
    {
        [Fact]
        public void FindsOnlyTheSpasThatAnswer()
        {
            using StandInSpa stand = new StandInSpa(0, SOLNOTECBalboa.discoveryPort, false, 0);
            using UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), SOLNOTECBalboa.discoveryPort));
            // This responder answers a single request, and then its task ends.
            Task.Run(() =>
            {
                IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                other.Receive(ref source);
                byte[] reply = Encoding.ASCII.GetBytes("Printer\r\nAA-BB-CC-00-11-22\r\n");
                other.Send(reply, reply.Length, source);
            });
            List<Exception> errors = new List<Exception>();
            List<SOLNOTECBalboaFound> found = SOLNOTECBalboa.Discover(1, new[] { "127.0.0.1", "127.0.0.2", "not-an-address" }, null, (text, error) => errors.Add(error));
            SOLNOTECBalboaFound spa = Assert.Single(found);
            Assert.Equal(("StandInSpa", "00-15-27-5A-0B-17", "127.0.0.1"), (spa.Name, spa.MAC, spa.Address));
            Assert.Empty(errors);
        }
    }
}
