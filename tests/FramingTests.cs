/*
 * Drives the driver's frame reader through a socket that the test accepts itself, so it can send
 * stray bytes, a corrupted frame and a frame split across two sends. It then expects the
 * controller to be published with the good model, and the configuration request to arrive twice.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The driver's framing, through a plain socket that the test serves.
    /// </summary>
    public class FramingTests
    {
        static byte[] info(string model)
        {
            return StandInSpa.frame(0xBF, 0x24, new byte[] { 0, 0, 1, 12 }.Concat(Encoding.ASCII.GetBytes(model)).ToArray());
        }

        [Fact]
        public void ReadsFramesFromTheStreamAndAsksAgainAfterSilence()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using SOLNOTECBalboa spa = new SOLNOTECBalboa();
            SOLNOTECBaseDevice added = null;
            spa.onAdd = controller => added = controller;
            spa.Start("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using Socket socket = listener.AcceptSocket();
            byte[] bad = info("BADMODEL");
            // Inverting the checksum byte makes this frame fail its check, so the test expects the
            // model to stay "GOODSPA" from the frame before it.
            bad[bad.Length - 2] ^= 0xFF;
            byte[] status = StandInSpa.frame(0xAF, 0x13, new byte[21]);
            // 01, a lone 7E and 02 come ahead of the first real frame. Only the first 9 of the
            // status frame's 28 bytes (21 of payload plus 7) go in this send.
            socket.Send(new byte[] { 0x01, 0x7E, 0x02 }.Concat(info("GOODSPA ")).Concat(bad).Concat(StandInSpa.frame(0xBF, 0x2E, 1, 0, 0, 0, 0)).Concat(status.Take(9)).ToArray());
            // The pause puts the remaining 19 status bytes into a separate read, so the reader
            // must keep the partial frame until they arrive.
            Thread.Sleep(200);
            socket.Send(status.Skip(9).ToArray());
            Assert.True(SpaTests.waitFor(() => added != null));
            Assert.Equal("GOODSPA", added.Model);
            // These are the same bytes DecoderTests expects send(0x04) to log.
            byte[] panel = { 0x7E, 0x05, 0x0A, 0xBF, 0x04, 0x77, 0x7E };
            byte[] received = new byte[4096];
            int count = 0;
            socket.ReceiveTimeout = 10000;
            // The loop counts matches at every offset of the data received so far, and it needs
            // two copies because the test stays silent after the status frame. The 10-second
            // receive timeout turns a missing request into an exception instead of a hang.
            while (Enumerable.Range(0, count).Count(i => received.Skip(i).Take(panel.Length).SequenceEqual(panel)) < 2)
            {
                count += socket.Receive(received, count, received.Length - count, SocketFlags.None);
            }
        }
    }
}
