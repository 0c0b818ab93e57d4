/*
 * Wraps one IPv4 UDP socket for sending text datagrams and, optionally, receiving them. The
 * constructor only stores the settings. Start creates and binds the socket and, when receive is
 * set, starts a background thread that decodes each datagram with textEncoding and passes it, with
 * its sender, to onDataString until the socket is closed. Send encodes with the same textEncoding.
 * Stop and Dispose close the socket, which also ends that thread. The static broadcastTargets
 * works out one broadcast endpoint for each address on the IPv4 interfaces that are up.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A UDP socket that sends text and hands each received datagram, decoded, to onDataString.
    /// </summary>
    public class SOLNOTECUdp : IDisposable
    {
        readonly string _name;
        readonly int _port;
        readonly bool _reuseAddress;
        readonly bool _loopbackOnly;
        readonly bool _allowBroadcast;
        readonly bool _receive;
        Socket _socket;
        /// <summary>
        /// On by default: every received datagram is also written to onConsole.
        /// </summary>
        bool _traceRx = true;
        /// <summary>
        /// Read for each send and each datagram, so a change takes effect on the next one.
        /// </summary>
        Encoding _textEncoding = Encoding.UTF8;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, string> onDataString;

        /// <param name="port">The local port; 0 takes any free one.</param>
        /// <param name="reuseAddress">Lets other sockets bind the same port.</param>
        /// <param name="loopbackOnly">Binds 127.0.0.1 instead of every interface.</param>
        /// <param name="allowBroadcast">Lets the socket send to broadcast addresses.</param>
        /// <param name="receive">Starts a thread that hands received datagrams to onDataString.</param>
        public SOLNOTECUdp(string name, int port, bool reuseAddress, bool loopbackOnly, bool allowBroadcast, bool receive)
        {
            _name = name;
            _port = port;
            _reuseAddress = reuseAddress;
            _loopbackOnly = loopbackOnly;
            _allowBroadcast = allowBroadcast;
            _receive = receive;
        }

        public bool traceRx { get { return _traceRx; } set { _traceRx = value; } }

        public Encoding textEncoding { get { return _textEncoding; } set { _textEncoding = value; } }

        public void Start()
        {
            onConsole?.Invoke($"SOLNOTECUdp.Start {_name} {_port}");
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Set before Bind, where the option takes effect for the bind.
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _reuseAddress);
            _socket.EnableBroadcast = _allowBroadcast;
            // Port 0 lets the system pick a free port.
            _socket.Bind(new IPEndPoint(_loopbackOnly ? IPAddress.Loopback : IPAddress.Any, _port));
            if (_receive)
            {
                // The thread keeps the socket it was started with, even if a later Start replaces
                // _socket.
                Socket socket = _socket;
                new Thread(() => receive(socket)) { IsBackground = true, Name = "SOLNOTECUdp " + _name }.Start();
            }
        }

        /// <summary>
        /// A failed send is reported and does not stop the sends that follow.
        /// </summary>
        public void Send(string text, IPEndPoint target)
        {
            onConsole?.Invoke($"SOLNOTECUdp.Send {_name} {target} {text}");
            try
            {
                // Only a SocketException is caught and reported; other exceptions reach the
                // caller.
                _socket.SendTo(textEncoding.GetBytes(text), target);
            }
            catch (SocketException error)
            {
                onException?.Invoke("SOLNOTECUdp.Send " + target, error);
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECUdp.Stop " + _name);
            // Closing the socket makes a blocked ReceiveFrom throw, which ends the receive thread.
            _socket?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The broadcast address of each IPv4 interface that is up. Loopback has no broadcast
        /// address, so it is left out.
        /// </summary>
        public static List<IPEndPoint> broadcastTargets(int port, Action<string> console, Action<string, Exception> exception)
        {
            console?.Invoke($"SOLNOTECUdp.broadcastTargets {port}");
            List<IPEndPoint> targets = new List<IPEndPoint>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down are skipped, as is loopback.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        // IPv6 addresses are skipped; IPv6 has no broadcast.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }
                        byte[] address = unicast.Address.GetAddressBytes();
                        byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < address.Length; i++)
                        {
                            address[i] |= (byte)~mask[i];
                        }
                        // One target per IPv4 address, so an interface with two addresses yields
                        // two targets, and two interfaces on one subnet yield the same target
                        // twice.
                        targets.Add(new IPEndPoint(new IPAddress(address), port));
                    }
                }
            }
            catch (NetworkInformationException error)
            {
                // The targets found before the failure are still returned; the list is never null.
                exception?.Invoke("SOLNOTECUdp.broadcastTargets", error);
            }
            return targets;
        }

        private void receive(Socket socket)
        {
            byte[] buffer = new byte[2048];
            // Each ReceiveFrom overwrites this with the sender's endpoint.
            EndPoint source = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    // Blocks until a datagram arrives; count is the length of that datagram.
                    int count = socket.ReceiveFrom(buffer, ref source);
                    string text = textEncoding.GetString(buffer, 0, count);
                    if (traceRx)
                    {
                        onConsole?.Invoke($"SOLNOTECUdp.Rx {_name} {source} {text}");
                    }
                    // The cast holds because the socket is IPv4.
                    onDataString?.Invoke((IPEndPoint)source, text);
                }
            }
            catch (Exception error) when (error is SocketException || error is ObjectDisposedException)
            {
                // Closing the socket ends ReceiveFrom with one of these exceptions, and the thread
                // stops after logging it.
                onConsole?.Invoke($"SOLNOTECUdp stopped {_name}: {error.Message}");
            }
        }
    }
}
