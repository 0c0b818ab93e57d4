// Stand-in for a Balboa Wi-Fi spa, a device that can't be had here. It serves the spa's frames on
// TCP 127.0.0.1 (port 4257 by default) and answers discovery on UDP 127.0.0.1:30303. Every frame
// is computed from the state below, which the driver's commands change.
//   dotnet run --project stubs/Spa -- [port] [F|C] [clock offset in minutes]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Devices;

namespace Stubs
{
    public class StandInSpa : IDisposable
    {
        // The layout: the speed count of each pump and blower, lights, misters, aux, circulation.
        public int[] pumpSpeeds = { 2, 1 };
        public int[] blowerSpeeds = { 1 };
        public bool hasCirculation = true;
        public int[] pumps = new int[2];
        public int[] blowers = new int[1];
        public bool[] lights = new bool[1];
        public bool[] misters = new bool[1];
        public bool[] aux = new bool[1];
        public bool circulating = true;
        public bool hold;
        public bool highRange = true;
        // 0 Rest, 1 Ready, 2 Ready in Rest.
        public int heatMode = 1;
        public bool celsius;
        public bool is24Hour = true;
        // Raw temperatures: half degrees in Celsius, degrees in Fahrenheit. No reading is null.
        public int target;
        public int? current;
        // Range limits in Fahrenheit.
        public int lowMin = 50, lowMax = 85, highMin = 70, highMax = 104;
        public TimeSpan filter1Start = new TimeSpan(20, 0, 0), filter1Length = new TimeSpan(2, 0, 0);
        public bool filter2Enabled = true;
        public TimeSpan filter2Start = new TimeSpan(8, 30, 0), filter2Length = new TimeSpan(1, 0, 0);
        public TimeSpan clockOffset;
        public string name = "StandInSpa", mac = "00-15-27-5A-0B-17", model = "BP-STAND";
        public int firmwareMajor = 1, firmwareMinor = 12;
        // A spa that leaves the configuration query unanswered shows itself by its status frames alone.
        public bool answersConfiguration = true;
        public Action<string> onConsole;
        readonly TcpListener _listener;
        readonly UdpClient _discovery;
        readonly List<Socket> _clients = new List<Socket>();
        volatile bool _stopped;

        public StandInSpa(int port, int discoveryPort, bool celsius, int clockOffsetMinutes)
        {
            this.celsius = celsius;
            target = celsius ? 76 : 100;
            current = celsius ? 75 : 99;
            clockOffset = TimeSpan.FromMinutes(clockOffsetMinutes);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
            new Thread(accept) { IsBackground = true }.Start();
            new Thread(answerDiscovery) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public DateTime Clock { get { return DateTime.Now + clockOffset; } }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : SOLNOTECBalboa.defaultPort;
            bool celsius = args.Length > 1 && args[1].ToUpperInvariant() == "C";
            int offset = args.Length > 2 ? int.Parse(args[2]) : 0;
            StandInSpa spa = new StandInSpa(port, SOLNOTECBalboa.discoveryPort, celsius, offset);
            spa.onConsole = Console.WriteLine;
            Console.WriteLine($"spa stand-in on 127.0.0.1:{spa.Port}, discovery on 127.0.0.1:{SOLNOTECBalboa.discoveryPort}: {spa}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            _discovery.Dispose();
            lock (_clients)
            {
                _clients.ForEach(client => client.Dispose());
            }
        }

        public static byte[] frame(byte header, byte type, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 7];
            frame[0] = 0x7E;
            frame[1] = (byte)(payload.Length + 5);
            frame[2] = 0xFF;
            frame[3] = header;
            frame[4] = type;
            payload.CopyTo(frame, 5);
            frame[frame.Length - 2] = SOLNOTECBalboa.crc(frame, 1, frame.Length - 3);
            frame[frame.Length - 1] = 0x7E;
            return frame;
        }

        public override string ToString()
        {
            return $"{(celsius ? "C" : "F")} clock {Clock:HH:mm} pumps {string.Join(",", pumps)} blowers {string.Join(",", blowers)} " +
                $"lights {string.Join(",", lights)} misters {string.Join(",", misters)} aux {string.Join(",", aux)} hold {hold} " +
                $"mode {heatMode} range {(highRange ? "High" : "Low")} target {target} current {current}";
        }

        private void accept()
        {
            while (!_stopped)
            {
                try
                {
                    Socket client = _listener.AcceptSocket();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => sendStatus(client)) { IsBackground = true }.Start();
                    new Thread(() => receive(client)) { IsBackground = true }.Start();
                }
                catch (Exception) when (_stopped)
                {
                    return;
                }
            }
        }

        private void answerDiscovery()
        {
            try
            {
                while (true)
                {
                    IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                    _discovery.Receive(ref source);
                    byte[] reply = Encoding.ASCII.GetBytes(name + "\r\n" + mac + "\r\n");
                    _discovery.Send(reply, reply.Length, source);
                }
            }
            catch (Exception) when (_stopped)
            {
                return;
            }
        }

        private void sendStatus(Socket client)
        {
            try
            {
                while (!_stopped)
                {
                    Thread.Sleep(1000);
                    client.Send(frame(0xAF, 0x13, status()));
                }
            }
            catch (Exception)
            {
                client.Dispose();
            }
        }

        private void receive(Socket client)
        {
            List<byte> buffer = new List<byte>();
            byte[] block = new byte[256];
            try
            {
                int count;
                while ((count = client.Receive(block)) > 0)
                {
                    buffer.AddRange(block.Take(count));
                    int start;
                    while ((start = buffer.IndexOf(0x7E)) >= 0 && buffer.Count >= start + 2 && buffer.Count >= start + buffer[start + 1] + 2)
                    {
                        byte[] data = buffer.Skip(start).Take(buffer[start + 1] + 2).ToArray();
                        buffer.RemoveRange(0, start + data.Length);
                        if (data[data.Length - 2] == SOLNOTECBalboa.crc(data, 1, data.Length - 3))
                        {
                            byte[] reply = command(data[4], data.Skip(5).Take(data.Length - 7).ToArray());
                            onConsole?.Invoke($"<- {SOLNOTECBalboa.hex(data)}: {this}");
                            if (reply != null)
                            {
                                client.Send(reply);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                client.Dispose();
            }
        }

        private byte[] command(byte type, byte[] p)
        {
            lock (this)
            {
                switch (type)
                {
                    case 0x04 when answersConfiguration:
                        return frame(0xBF, 0x94, new byte[] { 0x02, 0x14, 0x80 }.Concat(mac.Split('-').Select(x => Convert.ToByte(x, 16))).Concat(new byte[] { 0, 0 }).ToArray());
                    case 0x11:
                        toggle(p[0]);
                        return null;
                    case 0x20:
                        target = p[0];
                        return null;
                    case 0x21:
                        is24Hour = (p[0] & 0x80) != 0;
                        DateTime set = DateTime.Today.AddHours(p[0] & 0x7F).AddMinutes(p[1]);
                        clockOffset = set - DateTime.Now;
                        return null;
                    case 0x22 when p[0] == 0x02:
                        return frame(0xBF, 0x24, new byte[] { 0x64, 0xE1, (byte)firmwareMajor, (byte)firmwareMinor }.Concat(Encoding.ASCII.GetBytes(model.PadRight(8).Substring(0, 8))).ToArray());
                    case 0x22 when p[2] == 0x01:
                        return frame(0xBF, 0x2E, layout());
                    case 0x22 when p[0] == 0x01:
                        return frame(0xBF, 0x23, (byte)filter1Start.Hours, (byte)filter1Start.Minutes, (byte)filter1Length.Hours, (byte)filter1Length.Minutes,
                            (byte)(filter2Start.Hours | (filter2Enabled ? 0x80 : 0)), (byte)filter2Start.Minutes, (byte)filter2Length.Hours, (byte)filter2Length.Minutes);
                    case 0x22 when p[0] == 0x04:
                        return frame(0xBF, 0x25, 0, 0, (byte)lowMin, (byte)lowMax, (byte)highMin, (byte)highMax);
                }
                return null;
            }
        }

        private void toggle(byte item)
        {
            // Speeds step up and wrap to off after the top speed; each other press flips a state.
            if (item >= 0x04 && item < 0x04 + pumps.Length)
            {
                pumps[item - 0x04] = (pumps[item - 0x04] + 1) % (pumpSpeeds[item - 0x04] + 1);
            }
            else if (item >= 0x0C && item < 0x0C + blowers.Length)
            {
                blowers[item - 0x0C] = (blowers[item - 0x0C] + 1) % (blowerSpeeds[item - 0x0C] + 1);
            }
            else if (item >= 0x0E && item < 0x0E + misters.Length)
            {
                misters[item - 0x0E] = !misters[item - 0x0E];
            }
            else if (item >= 0x11 && item < 0x11 + lights.Length)
            {
                lights[item - 0x11] = !lights[item - 0x11];
            }
            else if (item >= 0x16 && item < 0x16 + aux.Length)
            {
                aux[item - 0x16] = !aux[item - 0x16];
            }
            else if (item == 0x3C)
            {
                hold = !hold;
            }
            else if (item == 0x50)
            {
                highRange = !highRange;
            }
            else if (item == 0x51)
            {
                // A press from Rest goes to Ready, from Ready to Rest, and from Ready in Rest to Ready.
                heatMode = (heatMode == 1) ? 0 : 1;
            }
        }

        private byte[] layout()
        {
            byte[] d = new byte[5];
            int[] lightShifts = { 0, 6, 4 };
            for (int i = 0; i < pumpSpeeds.Length; i++)
            {
                d[0] |= (byte)(pumpSpeeds[i] << (i * 2));
            }
            for (int i = 0; i < lights.Length; i++)
            {
                d[2] |= (byte)(1 << lightShifts[i]);
            }
            for (int i = 0; i < blowerSpeeds.Length; i++)
            {
                d[3] |= (byte)(blowerSpeeds[i] << (i * 2));
            }
            d[3] |= (byte)(hasCirculation ? 0x80 : 0);
            for (int i = 0; i < aux.Length; i++)
            {
                d[4] |= (byte)(1 << i);
            }
            for (int i = 0; i < misters.Length; i++)
            {
                d[4] |= (byte)(1 << (i + 4));
            }
            return d;
        }

        private byte[] status()
        {
            lock (this)
            {
                byte[] d = new byte[24];
                DateTime clock = Clock;
                d[0] = (byte)(hold ? 5 : 0);
                d[2] = (byte)(current ?? 0xFF);
                d[3] = (byte)clock.Hour;
                d[4] = (byte)clock.Minute;
                d[5] = (byte)heatMode;
                d[9] = (byte)((celsius ? 1 : 0) | (is24Hour ? 2 : 0));
                bool heating = heatMode == 1 && current < target;
                d[10] = (byte)((highRange ? 4 : 0) | (heating ? 0x10 : 0));
                for (int i = 0; i < pumps.Length; i++)
                {
                    d[11 + i / 4] |= (byte)(pumps[i] << (i % 4 * 2));
                }
                d[13] = (byte)((circulating ? 2 : 0) | (blowers.Length > 0 ? blowers[0] << 2 : 0) | (blowers.Length > 1 ? blowers[1] << 4 : 0));
                for (int i = 0; i < lights.Length; i++)
                {
                    d[14] |= (byte)(lights[i] ? 3 << (i * 2) : 0);
                }
                for (int i = 0; i < misters.Length; i++)
                {
                    d[15] |= (byte)(misters[i] ? 1 << i : 0);
                }
                for (int i = 0; i < aux.Length; i++)
                {
                    d[15] |= (byte)(aux[i] ? 1 << (i + 3) : 0);
                }
                d[20] = (byte)target;
                return d;
            }
        }
    }
}
