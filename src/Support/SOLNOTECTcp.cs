/*
 * Keeps one TCP connection to a fixed IP address and port on a background thread. Start parses the
 * address and starts the thread, which connects, reads until the link closes or fails, waits
 * reconnectSeconds and dials again until Dispose sets the shared event. Connect, received bytes,
 * loss and silence reach the owner through callbacks raised on that thread. TxSend writes to the
 * socket from the latest connect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A TCP link that keeps itself connected: it dials again every reconnectSeconds until it is
    /// disposed, and reports the connect, each received block, the loss and each answerSeconds of
    /// silence through its callbacks. An address that is not an IP address is never dialled.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        readonly string _address;
        readonly int _port;
        readonly ManualResetEvent _disposed = new ManualResetEvent(false);
        Socket _socket;
        volatile bool _isConnected;
        int _reconnectSeconds = 5;
        int _answerSeconds = 5;
        public Action<string> onConsole;
        public Action onConnected;
        public Action<byte[]> onReceived;
        public Action onDisconnected;
        public Action<Exception> onInvalidAddress;
        public Action onNoAnswer;

        public SOLNOTECTcp(string address, int port)
        {
            _address = address;
            _port = port;
        }

        public bool isConnected { get { return _isConnected; } }

        public int reconnectSeconds { get { return _reconnectSeconds; } set { _reconnectSeconds = value; } }

        public int answerSeconds { get { return _answerSeconds; } set { _answerSeconds = value; } }

        public void Start()
        {
            onConsole?.Invoke($"SOLNOTECTcp.Start {_address}:{_port}");
            IPAddress ip;
            try
            {
                ip = IPAddress.Parse(_address);
            }
            catch (FormatException error)
            {
                onInvalidAddress?.Invoke(error);
                return;
            }
            // A background thread, so Start returns at once and the link does not keep the process
            // alive.
            new Thread(() => run(new IPEndPoint(ip, _port))) { IsBackground = true, Name = "SOLNOTECTcp " + _address }.Start();
        }

        public void TxSend(byte[] data)
        {
            // Only meaningful after onConnected: before the first connect there is no socket to
            // send on.
            _socket.Send(data);
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECTcp.Dispose " + _address);
            // The event is set before the socket is closed, so the loops stop and the loss that
            // follows is not reported through onDisconnected. Closing the socket also ends a
            // blocking Poll or Receive with an exception that run catches.
            _disposed.Set();
            _socket?.Dispose();
        }

        private void run(IPEndPoint endpoint)
        {
            while (!_disposed.WaitOne(0))
            {
                // Each attempt uses a new socket, which is disposed when the attempt ends.
                using (Socket socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    try
                    {
                        socket.Connect(endpoint);
                        _socket = socket;
                        _isConnected = true;
                        onConsole?.Invoke("SOLNOTECTcp connected " + endpoint);
                        onConnected?.Invoke();
                        receive(socket);
                    }
                    catch (Exception error)
                    {
                        onConsole?.Invoke($"SOLNOTECTcp {endpoint} {error.Message}");
                    }
                }
                // onDisconnected fires only for an attempt that had connected; a failed dial just
                // waits and tries again.
                if (_isConnected)
                {
                    _isConnected = false;
                    if (!_disposed.WaitOne(0))
                    {
                        onDisconnected?.Invoke();
                    }
                }
                // Waits reconnectSeconds (5 gives 5000 ms) but returns at once when Dispose sets
                // the event.
                _disposed.WaitOne(reconnectSeconds * 1000);
            }
        }

        private void receive(Socket socket)
        {
            byte[] buffer = new byte[1024];
            while (!_disposed.WaitOne(0))
            {
                // Poll takes microseconds: answerSeconds 5 gives 5,000,000. A silent period raises
                // onNoAnswer and keeps the link open.
                if (!socket.Poll(answerSeconds * 1000000, SelectMode.SelectRead))
                {
                    onNoAnswer?.Invoke();
                    continue;
                }
                int count = socket.Receive(buffer);
                // A readable socket that gives no bytes has been closed by the other end.
                if (count == 0)
                {
                    return;
                }
                // Copies only the bytes read, so the buffer can be reused: 300 bytes read gives a
                // 300-byte array.
                onReceived?.Invoke(buffer.AsSpan(0, count).ToArray());
            }
        }
    }
}
