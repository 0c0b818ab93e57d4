/*
 * Keeps a TCP connection to a spa controller and mirrors its state into a pool-controller device
 * tree. It also turns commands from that tree back into protocol frames. Start links the TCP
 * client to two queues. Received bytes are gathered and cut into checksum-verified frames in OnRx,
 * then queued for OnRxFrame. Outgoing frames built by send are queued for sendRaw. The tree is
 * built once both an equipment layout and a status frame have arrived. After that, each new status
 * runs the valueBindings closures and raises onUpdate only when a string snapshot of the tree
 * changes. Discover is a separate, static UDP broadcast search that blocks while replies arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECBalboa : SOLNOTECBaseActions
    {
        public const int defaultPort = 4257;
        public const int discoveryPort = 30303;
        /// <summary>
        /// Also written into byte 2 of every outgoing frame header by send, so changing it changes
        /// the frames themselves.
        /// </summary>
        public const int refreshSeconds = 10;
        /// <summary>
        /// Handed to the TCP client in Start: answerSeconds sets how long it waits before
        /// onNoAnswer fires, and reconnectSeconds is passed as its reconnect setting.
        /// </summary>
        public const int answerSeconds = 5;
        public const int reconnectSeconds = 5;
        /// <summary>
        /// Pause sendRaw takes after each toggle frame, so repeated presses from Toggle and
        /// setSpeed reach the panel as separate presses.
        /// </summary>
        public const int toggleGapMs = 150;
        /// <summary>
        /// Message type codes, carried at index 4 of a frame and used by send, sendRaw and the
        /// switch in OnRxFrame.
        /// </summary>
        const byte CMD_PANEL = 0x04;
        const byte CMD_TOGGLE = 0x11;
        const byte CMD_TARGET = 0x20;
        const byte CMD_REQUEST = 0x22;
        const byte CMD_INFO = 0x24;
        const byte CMD_SETUP = 0x25;
        const byte CMD_LAYOUT = 0x2E;
        const byte CMD_STATUS = 0x13;
        const byte CMD_FILTER_CYCLES = 0x23;
        const byte CMD_TIME = 0x21;
        const byte CONFIGURATION_RESPONSE = 0x94;
        /// <summary>
        /// Marks both the first and the last byte of every frame; OnRx uses it to find frame
        /// boundaries in the byte stream.
        /// </summary>
        const byte PROTOCOL_START = 0x7E;
        /// <summary>
        /// Item codes sent as the first payload byte of a toggle frame. Numbered equipment uses
        /// consecutive codes from these bases, so the third pump is tPump1 + 2 = 0x06 and the
        /// second light is 0x12.
        /// </summary>
        public const byte tPump1         = 0x04;
        public const byte tBlower        = 0x0C;
        public const byte tMister        = 0x0E;
        public const byte tLight1        = 0x11;
        public const byte tAux1          = 0x16;
        public const byte tHold          = 0x3C;
        public const byte tRange         = 0x50;
        public const byte tHeatMode      = 0x51;
        /// <summary>
        /// Received bytes that have not yet formed a whole frame; OnRx, close and starting all lock
        /// on this list itself.
        /// </summary>
        private readonly List<byte> rxBuffer = new List<byte>();
        private readonly object sync = new Object();
        private SOLNOTECTcp client;
        /// <summary>
        /// frames feeds each verified frame to OnRxFrame, and sendQueue feeds each outgoing frame
        /// to sendRaw, both in queue order.
        /// </summary>
        private PCQueue<byte[]> frames;
        private PCQueue<byte[]> sendQueue;
        /// <summary>
        /// Raw payload of the last status frame that parsed successfully; identical repeats are
        /// dropped before parsing.
        /// </summary>
        private byte[] lastStatus;
        /// <summary>
        /// Starts at MinValue so the one-hour throttle in syncDaylightTime lets the first check
        /// through.
        /// </summary>
        private DateTime lastClockSync = DateTime.MinValue;
        private int port = defaultPort;
        private string name = "Balboa";
        private SOLNOTECBalboaStatus status;
        private SOLNOTECBalboaEquipment equipment;
        private SOLNOTECBalboaSetup setup;
        private SOLNOTECBalboaFilterCycles filterCycles;
        private SOLNOTECPoolControllerDevice controller;
        /// <summary>
        /// Set once the controller tree is built and onAdd has fired; until then setValues,
        /// stopping and setValuesAvailable do nothing.
        /// </summary>
        private bool loaded;
        private bool syncClockEnabled = true;
        /// <summary>
        /// Per device ID, a closure that copies the matching fields from Status into that device's
        /// values. It is rebuilt by updateController and run by hasChanges.
        /// </summary>
        private readonly Dictionary<string, Action> valueBindings = new Dictionary<string, Action>();
        /// <summary>
        /// Guards the controller tree and valueBindings while they are rebuilt, refreshed or
        /// snapshotted.
        /// </summary>
        private readonly object controllerSync = new Object();
        /// <summary>
        /// A controller passed here is reused by buildController instead of a new one being
        /// created.
        /// </summary>
        public SOLNOTECBalboa(SOLNOTECPoolControllerDevice controller = null)
        {
            Controller = controller;
        }
        /// <summary>
        /// Index equals the level reported in status: speedLabels serves motors with up to two
        /// speeds, multiSpeedLabels those with three or more. heatModes index matches
        /// Status.HeatMode.
        /// </summary>
        private static readonly string[] speedLabels = new string[] { "Off", "Low", "High" };
        private static readonly string[] multiSpeedLabels = new string[] { "Off", "Low", "Medium", "High" };
        private static readonly string[] heatModes = new string[] { "Rest", "Ready", "Ready in Rest" };
        public int Port { get => port; private set => port = value; }
        public string Name { get => name; set => name = value; }
        public SOLNOTECBalboaStatus Status { get => status; private set => status = value; }
        public SOLNOTECBalboaEquipment Equipment { get => equipment; private set => equipment = value; }
        public SOLNOTECBalboaSetup Setup { get => setup; private set => setup = value; }
        public SOLNOTECBalboaFilterCycles FilterCycles { get => filterCycles; private set => filterCycles = value; }
        public SOLNOTECPoolControllerDevice Controller { get => controller; private set => controller = value; }
        public bool isLoaded { get => loaded; private set => loaded = value; }
        public bool syncClock { get => syncClockEnabled; set => syncClockEnabled = value; }
        #region Core
        /// <summary>
        /// Logs, then tears down the connection and queues through close.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose " + Address);
            close();
        }
        /// <summary>
        /// The queues are created before the client starts, so OnRx and the connect callback
        /// already have them to hand. Connect runs starting (clear and query), disconnect runs
        /// stopping, and onNoAnswer resends the panel frame.
        /// </summary>
        public void Start(string address, int port = defaultPort)
        {
            onConsole?.Invoke($"Start {address} {port}");
            Address = address;
            Port = port;
            frames = new PCQueue<byte[]>("frames " + address, OnRxFrame) { onConsole = onConsole };
            sendQueue = new PCQueue<byte[]>("send " + address, sendRaw) { onConsole = onConsole };
            client = new SOLNOTECTcp(address, port)
            {
                onConsole = onConsole,
                onConnected = starting,
                onReceived = OnRx,
                onDisconnected = stopping,
                onInvalidAddress = badIP,
                onNoAnswer = onTopsidePanelPowerup,
                reconnectSeconds = reconnectSeconds,
                answerSeconds = answerSeconds
            };
            client.Start();
        }
        /// <summary>
        /// Passes the new console to parts that already exist; parts created later by Start take
        /// onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("setConsole " + Address);
            if (client != null)
            {
                client.onConsole = console;
            }
            if (frames != null)
            {
                frames.onConsole = console;
            }
            if (sendQueue != null)
            {
                sendQueue.onConsole = console;
            }
        }
        /// <summary>
        /// Blocks the caller for the given number of seconds and returns every device that
        /// answered. Replies are keyed by MAC, or by address when the MAC is empty, so repeat
        /// answers collapse and the last one wins. An exception is reported through the callback,
        /// and whatever was collected so far is still returned.
        /// </summary>
        public static List<SOLNOTECBalboaFound> Discover(
            int seconds = 3,
            IEnumerable<string> addresses = null,
            Action<string> console = null,
            Action<string, Exception> exception = null)
        {
            console?.Invoke($"SOLNOTECBalboa.Discover ({seconds}s)");
            Dictionary<string, SOLNOTECBalboaFound> found = new Dictionary<string, SOLNOTECBalboaFound>();
            try
            {
                using (SOLNOTECUdp listener = new SOLNOTECUdp("Listener", 0, false, false, true, true))
                {
                    listener.onConsole = console;
                    listener.onException = exception;
                    listener.traceRx = false;
                    listener.textEncoding = Encoding.ASCII;
                    listener.onDataString = (IPEndPoint source, string text) =>
                    {
                        SOLNOTECBalboaFound entry = parseDiscovery(source, text);
                        if (entry == null)
                        {
                            return;
                        }
                        console?.Invoke($"SOLNOTECBalboa.Discover {entry}");
                        lock (found)
                        {
                            // Replies arrive on the listener's callback while the calling thread
                            // sleeps, so the dictionary is locked here and when it is read at the
                            // end.
                            found[(entry.MAC != String.Empty) ? entry.MAC : entry.Address] = entry;
                        }
                    };
                    listener.Start();
                    List<IPEndPoint> targets = SOLNOTECUdp.broadcastTargets(discoveryPort, console, exception);
                    // Extra addresses go out as unicast probes next to the broadcasts; entries
                    // that do not parse as IP addresses are skipped, and null means none.
                    foreach (string text in addresses ?? new string[] { })
                    {
                        if (IPAddress.TryParse(text.Trim(), out IPAddress ip))
                        {
                            targets.Add(new IPEndPoint(ip, discoveryPort));
                        }
                    }
                    foreach (IPEndPoint endpoint in targets)
                    {
                        listener.Send("Discover", endpoint);
                    }
                    // The whole discovery window passes here; replies that come after Stop are not
                    // collected.
                    System.Threading.Thread.Sleep(seconds * 1000);
                    listener.Stop();
                }
            }
            catch (Exception error)
            {
                exception?.Invoke("SOLNOTECBalboa.Discover", error);
            }
            console?.Invoke($"SOLNOTECBalboa.Discover {found.Count}");
            lock (found)
            {
                return found.Values.ToList();
            }
        }
        /// <summary>
        /// Expects a text reply whose first non-blank line is the name and whose second is the MAC,
        /// with each line trimmed. Replies with fewer lines, or that match neither the MAC prefix
        /// nor the case-insensitive name prefix, return null and Discover ignores them.
        /// </summary>
        private static SOLNOTECBalboaFound parseDiscovery(IPEndPoint source, String data)
        {
            string[] lines = data
                .Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();
            if (lines.Length < 2)
            {
                return null;
            }
            string name = lines[0];
            string mac = lines[1].ToUpperInvariant();
            if (!mac.StartsWith("00-15-27") && !name.ToUpperInvariant().StartsWith("ESP"))
            {
                return null;
            }
            return new SOLNOTECBalboaFound
            {
                Name = name,
                MAC = mac,
                Address = source.Address.ToString()
            };
        }
        /// <summary>
        /// Leaves isLoaded and the built tree in place; only the connection, queues and pending
        /// bytes are dropped.
        /// </summary>
        private void close()
        {
            onConsole?.Invoke("close " + Address);
            client?.Dispose();
            client = null;
            sendQueue?.Dispose();
            sendQueue = null;
            frames?.Dispose();
            frames = null;
            // Locked because OnRx appends to this buffer from the receive path.
            lock (rxBuffer)
            {
                rxBuffer.Clear();
            }
            isOnline = false;
        }
        /// <summary>
        /// Clears bytes left from a broken connection and forgets lastStatus, so the first status
        /// frame after a reconnect is always parsed. It then asks for the full state again.
        /// </summary>
        private void starting()
        {
            onConsole?.Invoke("starting " + Address);
            lock (rxBuffer)
            {
                rxBuffer.Clear();
            }
            lastStatus = null;
            isOnline = true;
            Query();
        }
        /// <summary>
        /// Marks the tree unavailable and sends a single update, but only when it is built and
        /// still available, so repeated disconnect callbacks add no updates.
        /// </summary>
        private void stopping()
        {
            onConsole?.Invoke("stopping " + Address);
            isOnline = false;
            if (!isLoaded || !Controller.isAvailable)
            {
                return;
            }
            setValuesAvailable(false);
            onUpdate?.Invoke(Controller);
        }
        private void onTopsidePanelPowerup()
        {
            onConsole?.Invoke("onTopsidePanelPowerup " + Address);
            send(CMD_PANEL);
        }
        /// <summary>
        /// Five frames go through sendQueue in this order; their replies are handled one by one in
        /// OnRxFrame as they arrive.
        /// </summary>
        public void Query()
        {
            onConsole?.Invoke("Query " + Address);
            send(CMD_PANEL);
            send(CMD_REQUEST, 0x02, 0x00, 0x00);
            send(CMD_REQUEST, 0x00, 0x00, 0x01);
            send(CMD_REQUEST, 0x01, 0x00, 0x00);
            send(CMD_REQUEST, 0x04, 0x00, 0x00);
        }
        /// <summary>
        /// Each press is its own frame, and sendRaw waits toggleGapMs after each one, so times = 3
        /// takes at least 450 ms to send. A count of zero or less sends nothing.
        /// </summary>
        public void Toggle(byte item, int times = 1)
        {
            onConsole?.Invoke($"Toggle {Address} {item} {times}");
            for (int t = 0; t < times; t++)
            {
                send(CMD_TOGGLE, item, 0x00);
            }
        }
        /// <summary>
        /// A Celsius spa takes the target in half degrees and a Fahrenheit spa in whole degrees.
        /// For example, 38.5 becomes 77 and 101.4 becomes 101. Math.Round rounds halves to even, so
        /// 38.25 gives 76.5 and then 76. The result is clamped to 0..254 to fit the byte.
        /// </summary>
        public void SetTemperature(double temperature)
        {
            onConsole?.Invoke($"SetTemperature {Address} {temperature}");
            double raw = (isCentigrade) ? Math.Round(temperature * 2) : Math.Round(temperature);
            send(CMD_TARGET, (byte)Math.Max(0, Math.Min(254, raw)));
        }
        public void SetTime(DateTime time)
        {
            onConsole?.Invoke($"SetTime {Address} {time}");
            byte hour = (byte)time.Hour;
            // Sets the 0x80 flag on the hour byte when the spa reports 24-hour time, or when no
            // status has arrived yet; 14:05 is then sent as 0x8E, 0x05.
            if (Status?.is24Hour ?? true)
            {
                hour |= 0x80;
            }
            send(CMD_TIME, hour, (byte)time.Minute);
            // Restarts the one-hour throttle in syncDaylightTime.
            lastClockSync = DateTime.Now;
        }
        /// <summary>
        /// Frame layout: start marker, length, refresh byte, 0xBF, type, payload, checksum, end
        /// marker. The length counts the bytes from itself through the checksum, which is payload +
        /// 5. A toggle of pump 1 (payload 04 00) therefore has length 7 and is 9 bytes long. The
        /// frame is built and logged even when disconnected, but then it is dropped and onError is
        /// raised.
        /// </summary>
        public void send(byte type, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 7];
            frame[0] = PROTOCOL_START;
            frame[1] = (byte)(payload.Length + 5);
            frame[2] = refreshSeconds;
            // OnRxFrame accepts non-status frames only when index 3 holds this same value.
            frame[3] = 0xBF;
            frame[4] = type;
            Array.Copy(payload, 0, frame, 5, payload.Length);
            // Covers index 1 up to the byte before the checksum, which is length - 1 bytes, the
            // same range OnRx checks.
            frame[frame.Length - 2] = crc(frame, 1, frame.Length - 3);
            frame[frame.Length - 1] = PROTOCOL_START;
            onConsole?.Invoke($"send {Address} -> {SOLNOTECBalboa.hex(frame)}");
            if (sendQueue == null || client == null || !client.isConnected)
            {
                onError?.Invoke($"send {Address} not connected");
                return;
            }
            sendQueue.TryEnqueue(frame);
        }
        /// <summary>
        /// Checks the connection again, because it may drop between queuing and sending. Exceptions
        /// are reported rather than thrown, so later frames in the queue still go out.
        /// </summary>
        private void sendRaw(byte[] frame)
        {
            try
            {
                if (client == null || !client.isConnected)
                {
                    return;
                }
                client.TxSend(frame);
                if (frame[4] == CMD_TOGGLE)
                {
                    System.Threading.Thread.Sleep(toggleGapMs);
                }
            }
            catch (Exception error)
            {
                onException?.Invoke("sendRaw", error);
            }
        }
        /// <summary>
        /// Eight-bit checksum with polynomial 0x07 and start value 0xB5. Data bits are shifted in
        /// most-significant first. Eight zero bits are then flushed through before the final XOR
        /// with 0x02. send() and OnRx must both pass the same range, from the length byte up to the
        /// byte before the checksum.
        /// </summary>
        public static byte crc(byte[] data, int offset, int count)
        {
            int crc = 0xB5;
            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                for (int j = 0; j < 8; j++)
                {
                    int bt = crc & 0x80;
                    // Shifts the register left and brings the next data bit, most significant
                    // first, into bit 0; bt holds the bit shifted out, which decides whether the
                    // polynomial is applied.
                    crc = (crc << 1) & 0xFF | (b >> (7 - j) & 0x01);
                    if (bt != 0)
                    {
                        crc ^= 0x07;
                    }
                }
            }
            for (int j = 0; j < 8; j++)
            {
                int bt = crc & 0x80;
                crc = (crc << 1) & 0xFF;
                if (bt != 0)
                {
                    crc ^= 0x07;
                }
            }
            return (byte)(crc ^ 0x02);
        }
        /// <summary>
        /// Formats bytes as space-separated upper-case hex pairs, such as "7E 07 0A", for the
        /// console log.
        /// </summary>
        public static string hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }
        #endregion
        #region Frames
        /// <summary>
        /// Appends the new bytes, then takes out as many whole frames as the buffer holds. A
        /// partial frame stays in the buffer for the next call, and the lock keeps the buffer
        /// consistent with close and starting.
        /// </summary>
        private void OnRx(byte[] bytes)
        {
            lock (rxBuffer)
            {
                rxBuffer.AddRange(bytes);
                while (true)
                {
                    // With no start marker anywhere, nothing in the buffer can begin a frame, so
                    // everything is dropped; leading bytes before a marker are dropped the same
                    // way.
                    int start = rxBuffer.IndexOf(PROTOCOL_START);
                    if (start < 0)
                    {
                        rxBuffer.Clear();
                        return;
                    }
                    if (start > 0)
                    {
                        rxBuffer.RemoveRange(0, start);
                    }
                    if (rxBuffer.Count < 2)
                    {
                        return;
                    }
                    byte length = rxBuffer[1];
                    // A length under 5 cannot hold the header and checksum, and one of 0x7E or
                    // more is not accepted. Only the marker byte is dropped, so a real frame that
                    // starts later in the buffer is still found.
                    if (length < 5 || length >= 0x7E)
                    {
                        rxBuffer.RemoveAt(0);
                        continue;
                    }
                    // A frame takes length + 2 bytes in total, for example 9 bytes for length 7,
                    // with the checksum at index 7 and the end marker at index 8.
                    if (rxBuffer.Count < length + 2)
                    {
                        return;
                    }
                    byte[] frame = rxBuffer.GetRange(0, length + 2).ToArray();
                    // A bad end marker or checksum drops only the first byte before rescanning,
                    // because the 0x7E just taken as a start may have been payload data.
                    if (frame[length + 1] != PROTOCOL_START || crc(frame, 1, length - 1) != frame[length])
                    {
                        rxBuffer.RemoveAt(0);
                        continue;
                    }
                    rxBuffer.RemoveRange(0, length + 2);
                    frames?.TryEnqueue(frame);
                }
            }
        }
        /// <summary>
        /// The payload is everything between the type byte and the checksum, frame[1] - 5 bytes
        /// long. Status frames are accepted with 0xAF at index 3 and go straight to onStatusFrame
        /// without being logged here. All other types need 0xBF there and are otherwise ignored. A
        /// parse error is reported, not thrown, so the frame queue keeps going.
        /// </summary>
        private void OnRxFrame(byte[] frame)
        {
            try
            {
                byte type = frame[4];
                byte[] payload = new byte[frame[1] - 5];
                Array.Copy(frame, 5, payload, 0, payload.Length);
                if (frame[3] == 0xAF && type == CMD_STATUS)
                {
                    onStatusFrame(payload);
                    return;
                }
                if (frame[3] != 0xBF)
                {
                    return;
                }
                onConsole?.Invoke($"OnRxFrame {Address} -> {SOLNOTECBalboa.hex(frame)}");
                switch (type)
                {
                    case CMD_INFO:
                        if (payload.Length >= 12)
                        {
                            // Built from payload bytes 2 and 3, so the values 1 and 4 give "M104".
                            // The model is the 8 ASCII bytes that follow, with spaces and NULs
                            // trimmed.
                            FirmwareVersion = $"M{payload[2]:0}{payload[3]:00}";
                            Model = Encoding.ASCII.GetString(payload, 4, 8).Trim(new char[] { ' ', '\0' });
                            setValues();
                        }
                        break;
                    case CMD_LAYOUT:
                        SOLNOTECBalboaEquipment newEquipment = SOLNOTECBalboaEquipment.parse(payload);
                        if (newEquipment == null)
                        {
                            break;
                        }
                        // Layouts are compared through their string form. Only a first or changed
                        // layout goes on to onControllerReady, which rebuilds the parts.
                        bool changed = Equipment == null || Equipment.ToString() != newEquipment.ToString();
                        Equipment = newEquipment;
                        if (changed)
                        {
                            onControllerReady(true);
                        }
                        break;
                    case CMD_SETUP:
                        // A new Setup changes the temperature limits that rangeOf reads when the
                        // heater binding runs in setValues.
                        Setup = SOLNOTECBalboaSetup.parse(payload);
                        setValues();
                        break;
                    case CMD_FILTER_CYCLES:
                        FilterCycles = SOLNOTECBalboaFilterCycles.parse(payload);
                        break;
                    case CONFIGURATION_RESPONSE:
                        if (payload.Length >= 9)
                        {
                            // Payload bytes 3 to 8 become a colon-separated hex MAC. The reply
                            // also counts as a sign of life, so an unavailable tree is marked
                            // available again.
                            MAC = string.Join(":", payload.Skip(3).Take(6).Select(x => x.ToString("X2")).ToArray());
                        }
                        if (isLoaded && !Controller.isAvailable)
                        {
                            setValuesAvailable(true);
                            onUpdate?.Invoke(Controller);
                        }
                        break;
                }
            }
            catch (Exception error)
            {
                onException?.Invoke("OnRxFrame", error);
            }
        }
        /// <summary>
        /// A payload that fails to parse is ignored and does not replace lastStatus. isCentigrade
        /// is updated before the clock check and before the bindings run, so both use the current
        /// unit. Before the tree exists, the status only tries to trigger the first build.
        /// </summary>
        private void onStatusFrame(byte[] payload)
        {
            if (lastStatus != null && ByteArray.areEqual(payload, lastStatus))
            {
                return;
            }
            SOLNOTECBalboaStatus newStatus = SOLNOTECBalboaStatus.parse(payload);
            if (newStatus == null)
            {
                return;
            }
            onConsole?.Invoke($"onStatusFrame {Address} -> {newStatus}");
            lastStatus = payload;
            Status = newStatus;
            isCentigrade = newStatus.isCelsius;
            syncDaylightTime(newStatus);
            if (!isLoaded)
            {
                onControllerReady(false);
                return;
            }
            if (!Controller.isAvailable)
            {
                setValuesAvailable(true);
                // Availability coming back is a change by itself, even when the values match.
                onUpdate?.Invoke(Controller);
            }
            setValues();
        }
        /// <summary>
        /// Needs both Equipment and Status, so whichever of the two arrives second triggers the
        /// build. The first build raises onAdd, not onUpdate. After that, a true argument, which
        /// comes from a changed layout, rebuilds the parts before values are compared.
        /// </summary>
        private void onControllerReady(bool firstTime)
        {
            onConsole?.Invoke($"onControllerReady {Address} -> Equipment {Equipment != null} Status {Status != null}");
            if (Equipment == null || Status == null)
            {
                return;
            }
            if (!isLoaded)
            {
                buildController();
                isLoaded = true;
                onAdd?.Invoke(Controller);
                return;
            }
            if (firstTime)
            {
                updateController();
            }
            setValues();
        }
        /// <summary>
        /// Raises onUpdate only when hasChanges finds that the snapshot differs, so repeated
        /// identical states produce no events.
        /// </summary>
        private void setValues()
        {
            if (!isLoaded)
            {
                return;
            }
            if (hasChanges())
            {
                onUpdate?.Invoke(Controller);
            }
        }
        /// <summary>
        /// Skips impossible times and waits at least an hour after the last SetTime. The spa time
        /// is placed on today's date and the circular distance is taken, so host 00:01 against spa
        /// 23:59 gives min(1438, 2) = 2 minutes and no change. Host seconds count: 10:02:30 against
        /// spa 10:00 is 2.5 minutes and sends SetTime.
        /// </summary>
        private void syncDaylightTime(SOLNOTECBalboaStatus statusFrame)
        {
            if (!syncClock || statusFrame.Hour > 23 || statusFrame.Minute > 59)
            {
                return;
            }
            if ((DateTime.Now - lastClockSync).TotalHours < 1)
            {
                return;
            }
            DateTime localTime = DateTime.Now;
            DateTime spaTime = localTime.Date.AddHours(statusFrame.Hour).AddMinutes(statusFrame.Minute);
            double minutesApart = Math.Abs((localTime - spaTime).TotalMinutes);
            minutesApart = Math.Min(minutesApart, 24 * 60 - minutesApart);
            if (minutesApart <= 2)
            {
                return;
            }
            onConsole?.Invoke($"syncDaylightTime {Address} spa {statusFrame.Hour:d2}:{statusFrame.Minute:d2} != host {localTime} -> SetTime");
            SetTime(localTime);
        }
        #endregion
        #region Controller
        /// <summary>
        /// Reuses the controller given to the constructor, or creates one with ID "Controller".
        /// updateController runs after the lock is released and takes the same lock itself.
        /// </summary>
        private void buildController()
        {
            onConsole?.Invoke("buildController " + Address);
            lock (controllerSync)
            {
                if (Controller == null)
                {
                    Controller = new SOLNOTECPoolControllerDevice
                    {
                        ID = "Controller"
                    };
                }
                Controller.Manufacturer = "Balboa";
                Controller.Model = modelString();
                Controller.Address = Address;
                Controller.isAvailable = true;
                Controller.Capabilities.poolController.isPoolController = true;
            }
            updateController();
        }
        /// <summary>
        /// Falls back to a fixed label until an info frame has supplied a model.
        /// </summary>
        private string modelString()
        {
            if (!String.IsNullOrEmpty(Model))
            {
                return Model;
            }
            return "Balboa Spa";
        }
        /// <summary>
        /// Rebuilds every part from the current layout. Existing devices are looked up by ID, so
        /// consumers keep the same objects across rebuilds. ToDictionary throws on a repeated ID,
        /// so the IDs made here must stay unique. valueBindings is cleared first, so equipment
        /// missing from a new layout is no longer refreshed.
        /// </summary>
        private void updateController()
        {
            onConsole?.Invoke($"updateController {Address} equipment {Equipment}");
            lock (controllerSync)
            {
                SOLNOTECPoolController capability = Controller.Capabilities.poolController;
                Dictionary<string, SOLNOTECBaseDevice> existing = capability.parts
                    .Concat(capability.pools.SelectMany(pool => pool.Capabilities.pool.parts))
                    .ToDictionary(device => device.ID);
                Dictionary<string, SOLNOTECBaseDevice> existingPools = capability.pools.ToDictionary(device => device.ID);
                SOLNOTECBalboaEquipment layout = Equipment;
                valueBindings.Clear();
                List<SOLNOTECBaseDevice> parts = new List<SOLNOTECBaseDevice>();
                // Layout arrays hold speed counts per slot, and zero means the slot is absent. IDs
                // always use the slot number, but display names are numbered only when there is
                // more than one of a kind: a single pump in slot 2 gets ID "Pump2" and name
                // "Pump".
                int pumpCount = layout.Pumps.Count(speed => speed > 0);
                for (int pump = 0; pump < 8; pump++)
                {
                    if (layout.Pumps[pump] <= 0)
                    {
                        continue;
                    }
                    parts.Add(createPump(pump, (pumpCount > 1) ? $"Pump {pump + 1}" : "Pump", layout.Pumps[pump], existing));
                }
                int blowerCount = layout.Blowers.Count(speed => speed > 0);
                for (int blower = 0; blower < 2; blower++)
                {
                    if (layout.Blowers[blower] <= 0)
                    {
                        continue;
                    }
                    parts.Add(createBlower(blower, (blowerCount > 1) ? $"Blower {blower + 1}" : "Blower", layout.Blowers[blower], existing));
                }
                int lightCount = layout.Lights.Count(light => light);
                for (int light = 0; light < 4; light++)
                {
                    if (!layout.Lights[light])
                    {
                        continue;
                    }
                    parts.Add(createLight(light, (lightCount > 1) ? $"Light {light + 1}" : "Light", existing));
                }
                int misterCount = layout.Misters.Count(mister => mister);
                for (int mister = 0; mister < 3; mister++)
                {
                    // A for-loop variable is shared by all iterations, so the lambda captures this
                    // per-iteration copy; otherwise every closure would read the final index.
                    // auxNumber below exists for the same reason.
                    int misterNumber = mister;
                    if (!layout.Misters[mister])
                    {
                        continue;
                    }
                    parts.Add(createRelay(
                        (mister == 0) ? "Mister" : $"Mister{mister + 1}",
                        (misterCount > 1) ? $"Mister {mister + 1}" : "Mister",
                        SOLNOTECPoolPartPartType.Relay,
                        (byte)(tMister + mister),
                        () => Status.Misters[misterNumber],
                        existing));
                }
                for (int aux = 0; aux < 4; aux++)
                {
                    int auxNumber = aux;
                    if (!layout.Aux[aux])
                    {
                        continue;
                    }
                    parts.Add(createRelay(
                        $"Aux{aux + 1}",
                        $"Aux {aux + 1}",
                        SOLNOTECPoolPartPartType.Relay,
                        (byte)(tAux1 + aux),
                        () => Status.Aux[auxNumber],
                        existing));
                }
                if (layout.hasCirculation)
                {
                    parts.Add(createCirculation(existing));
                }
                // Hold is added whatever the layout says.
                parts.Add(createRelay("Hold", "Hold", SOLNOTECPoolPartPartType.Relay, tHold,
                    isOnHold, existing));
                // The pool list and parts list are replaced, not edited, so the tree holds exactly
                // the devices created in this pass.
                capability.pools = new List<SOLNOTECBaseDevice> { createSpa(existingPools, existing) };
                capability.parts = parts;
                Controller.Name = Name;
                Controller.Model = modelString();
                Controller.FirmwareVersion = FirmwareVersion;
            }
        }
        /// <summary>
        /// Takes a snapshot, copies the status into every value, refreshes the controller's name,
        /// model and firmware, and compares a second snapshot with the first. With no Status yet,
        /// only name, model, firmware and availability changes can be detected.
        /// </summary>
        private bool hasChanges()
        {
            onConsole?.Invoke("hasChanges " + Address);
            bool changed;
            lock (controllerSync)
            {
                string before = snapshotValues();
                if (Status != null)
                {
                    foreach (Action action in valueBindings.Values)
                    {
                        action();
                    }
                }
                Controller.Name = Name;
                Controller.Model = modelString();
                Controller.FirmwareVersion = FirmwareVersion;
                changed = snapshotValues() != before;
            }
            return changed;
        }
        /// <summary>
        /// The string covers controller availability and identity, plus each device's values in a
        /// fixed order, so an unchanged state always produces an equal string.
        /// </summary>
        private string snapshotValues()
        {
            SOLNOTECPoolController capability = Controller.Capabilities.poolController;
            IEnumerable<SOLNOTECBaseDevice> devices = capability.parts.Concat(capability.pools).Concat(capability.pools.SelectMany(pool => pool.Capabilities.pool.parts));
            string values = string.Join(";", devices.Select(snapshot));
            return $"controller={Controller.isAvailable}|{Controller.Name}|{Controller.Model}|{Controller.FirmwareVersion}|{values}";
        }
        /// <summary>
        /// Each value becomes "on" when it is on, its number with up to three decimals when it is a
        /// range, and otherwise its text. Devices without a pool-part capability contribute an
        /// empty entry.
        /// </summary>
        private static string snapshot(SOLNOTECBaseDevice device)
        {
            SOLNOTECPoolPart part = device.Capabilities.poolPart;
            if (part != null)
            {
                return string.Join(",", part.values.Select(value => value.isOn
                    ? "on"
                    : (value.isRange ? value.rangeValue.ToString("0.###") : value.text)));
            }
            return string.Empty;
        }
        /// <summary>
        /// Flips the controller and every part, pool and pool part together; before the first build
        /// it does nothing.
        /// </summary>
        private void setValuesAvailable(bool available)
        {
            onConsole?.Invoke($"setValuesAvailable {Address} {available}");
            lock (controllerSync)
            {
                if (!isLoaded)
                {
                    return;
                }
                SOLNOTECPoolController capability = Controller.Capabilities.poolController;
                foreach (SOLNOTECBaseDevice device in new SOLNOTECBaseDevice[] { Controller }
                    .Concat(capability.parts)
                    .Concat(capability.pools)
                    .Concat(capability.pools.SelectMany(pool => pool.Capabilities.pool.parts)))
                {
                    device.isAvailable = available;
                }
            }
        }
        /// <summary>
        /// Reuses the existing "Spa" pool when there is one, and always resets its parts to just
        /// the heater and filter pump.
        /// </summary>
        private SOLNOTECBaseDevice createSpa(Dictionary<string, SOLNOTECBaseDevice> existingPools, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            onConsole?.Invoke("createSpa " + Name);
            const string id = "Spa";
            SOLNOTECBaseDevice pool;
            if (!existingPools.TryGetValue(id, out pool))
            {
                pool = new SOLNOTECPoolDevice
                {
                    ID = id,
                    Manufacturer = "Balboa",
                    Model = modelString()
                };
            }
            SOLNOTECPool capability = pool.Capabilities.pool;
            pool.Name = Name;
            pool.isAvailable = Controller?.isAvailable ?? true;
            capability.type = SOLNOTECPoolType.Spa;
            capability.isEnabled = true;
            capability.hasSections = false;
            capability.parts = new List<SOLNOTECBaseDevice>
            {
                createSpaHeater(existing),
                createFilterPump(existing)
            };
            return pool;
        }
        /// <summary>
        /// The reused device's values and properties are cleared so this build can attach fresh
        /// values and handlers. Its binding fills status, mode, range and both temperatures on
        /// every refresh.
        /// </summary>
        private SOLNOTECBaseDevice createSpaHeater(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            const string id = "SpaHeater";
            SOLNOTECPoolPartDevice device = createPartDevice(id, Name + " Heater", SOLNOTECPoolPartPartType.Heater, existing);
            SOLNOTECPoolPart capability = device.Capabilities.poolPart;
            capability.values.Clear();
            capability.properties.Clear();
            SOLNOTECPoolPartValue targetValue = capability.addValue("Target", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointTarget, null, true);
            targetValue.onSetNumber = value =>
            {
                // Converts the spa's raw target to degrees the same way SetTemperature encodes it
                // (raw 77 is 38.5 in Celsius) and sends only a real change.
                double currentTarget = isCentigrade ? Status.TargetRaw / 2.0 : Status.TargetRaw;
                if (Status != null && Math.Abs(currentTarget - value) > 0.001)
                {
                    SetTemperature(value);
                }
            };
            SOLNOTECPoolPartValue actualValue = capability.addValue("Actual", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointActual, "Target", false);
            SOLNOTECPoolPartValue statusValue = capability.addValue("Status", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Status, "Target", false);
            SOLNOTECPoolPartValue modeValue = capability.addValue("Mode", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, null, true);
            // Only Rest and Ready are offered, although the status can report mode 2; the binding
            // shows every non-zero mode as "Ready".
            modeValue.available = new List<string> { heatModes[0], heatModes[1] };
            modeValue.onSetText = setHeatMode;
            SOLNOTECPoolPartValue rangeValue = capability.addValue("Range", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, null, true);
            rangeValue.available = new List<string> { "Low", "High" };
            rangeValue.onSetText = value =>
            {
                if (Status == null)
                {
                    return;
                }
                bool wantHigh = value == "High";
                // High and low range are one toggle item, so a single press switches between them,
                // and only when they differ.
                if (Status.isHighRange != wantHigh)
                {
                    Toggle(tRange, 1);
                }
            };
            const string setpointTarget = "SetpointTarget";
            const string setpointActual = "SetpointActual";
            valueBindings[device.ID] = () =>
            {
                SOLNOTECBalboaStatus statusFrame = Status;
                statusValue.text = statusFrame.HeatState > 0 ? "Heating" : "Idle";
                statusValue.verb = "IsStatus";
                modeValue.text = statusFrame.HeatMode == 0 ? "Rest" : "Ready";
                rangeValue.text = statusFrame.isHighRange ? "High" : "Low";
                SOLNOTECRange range = rangeOf(statusFrame);
                setTemperature(targetValue, range, statusFrame.TargetRaw, setpointTarget);
                setTemperature(actualValue, range, statusFrame.CurrentRaw, setpointActual);
            };
            valueBindings[device.ID]();
            return device;
        }
        /// <summary>
        /// The limits are treated as Fahrenheit, taken from Setup once it has arrived and otherwise
        /// from fixed defaults (50 to 99 low, 80 to 104 high). For a Celsius spa they are converted
        /// and given a 0.5 step.
        /// </summary>
        private SOLNOTECRange rangeOf(SOLNOTECBalboaStatus s)
        {
            double min;
            double max;
            if (Setup != null)
            {
                min = s.isHighRange ? Setup.HighMin : Setup.LowMin;
                max = s.isHighRange ? Setup.HighMax : Setup.LowMax;
            }
            else
            {
                min = s.isHighRange ? 80 : 50;
                max = s.isHighRange ? 104 : 99;
            }
            if (!s.isCelsius)
            {
                return new SOLNOTECRange
                {
                    min = min,
                    max = max,
                    step = 1
                };
            }
            return new SOLNOTECRange
            {
                min = fahrenheitToCelsius(min),
                max = fahrenheitToCelsius(max),
                step = 0.5
            };
        }
        /// <summary>
        /// Rounds to the nearest half degree: 104 gives 40.0, 99 gives 37.22 and then 37.0, and 50
        /// gives 10.0.
        /// </summary>
        private static double fahrenheitToCelsius(double fahrenheit)
        {
            return 0.5 * Math.Round(((fahrenheit - 32) / 1.8) / 0.5);
        }
        /// <summary>
        /// Heat mode steps through its states one press at a time. From mode 2 it takes two presses
        /// to reach Rest and from mode 1 one press; reaching Ready from 0 or 2 takes one. Any other
        /// text does nothing.
        /// </summary>
        private void setHeatMode(string mode)
        {
            onConsole?.Invoke($"setHeatMode {Address} -> {mode}");
            if (Status == null)
            {
                return;
            }
            int currentMode = Status.HeatMode;
            if (mode == heatModes[0] && currentMode != 0)
            {
                Toggle(tHeatMode, (currentMode == 2) ? 2 : 1);
            }
            if (mode == heatModes[1] && currentMode != 1)
            {
                Toggle(tHeatMode, 1);
            }
        }
        private SOLNOTECBaseDevice createFilterPump(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            const string id = "SpaFilterPump";
            SOLNOTECPoolPartDevice device = createPartDevice(id, Name + " Filter Pump", SOLNOTECPoolPartPartType.FilterPump, existing);
            SOLNOTECPoolPart part = device.Capabilities.poolPart;
            SOLNOTECPoolPartValue onOff = part.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, false);
            SOLNOTECPoolPartValue text = part.addValue("Text", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Status, "On/Off", false);
            valueBindings[device.ID] = () =>
            {
                // Shown as running when the first pump has any speed or circulation is on.
                onOff.isOn = Status.Pumps[0] > 0 || Status.isCirculation;
            };
            valueBindings[device.ID]();
            return device;
        }
        /// <summary>
        /// Reuses a device with the same ID only when it is a part device; otherwise a new one is
        /// created. Name, availability and part type are refreshed on every rebuild.
        /// </summary>
        private SOLNOTECPoolPartDevice createPartDevice(string id, string name, SOLNOTECPoolPartPartType type, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            SOLNOTECPoolPartDevice partDevice = existing.TryGetValue(id, out SOLNOTECBaseDevice existingDevice)
                ? existingDevice as SOLNOTECPoolPartDevice : null;
            if (partDevice == null)
            {
                partDevice = new SOLNOTECPoolPartDevice
                {
                    ID = id,
                    Manufacturer = "Balboa",
                    Model = modelString()
                };
            }
            partDevice.Name = name;
            partDevice.isAvailable = Controller?.isAvailable ?? true;
            partDevice.Capabilities.poolPart.type = type;
            return partDevice;
        }
        private SOLNOTECBaseDevice createPump(int pump, string name, int speedCount, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            byte item = (byte)(tPump1 + pump);
            return createMotor($"Pump{pump + 1}", name, item, speedCount, () => Status.Pumps[pump], existing);
        }
        private SOLNOTECBaseDevice createBlower(int blower, string name, int speedCount, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            return createMotor((blower == 0) ? "Blower" : $"Blower{blower + 1}",
                name, (byte)(tBlower + blower), speedCount, () => Status.Blowers[blower], existing);
        }
        /// <summary>
        /// Switching on goes to the top speed, and switching off goes to speed 0. A speed slider is
        /// added only for motors with more than one speed: two speeds offer Off, Low, High, and
        /// three offer Off, Low, Medium, High. The binding clamps the reported speed to speedCount
        /// before indexing the labels.
        /// </summary>
        private SOLNOTECBaseDevice createMotor(string id, string name, byte item, int speedCount, Func<int> getSpeed, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            SOLNOTECPoolPartDevice device = createPartDevice(id, name, SOLNOTECPoolPartPartType.OtherPump, existing);
            SOLNOTECPoolPart part = device.Capabilities.poolPart;
            string[] labels = speedCount >= 3 ? multiSpeedLabels : speedLabels;
            part.values.Clear();
            part.properties.Clear();
            SOLNOTECPoolPartValue onValue = part.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            onValue.onSetOn = wantOn => setSpeed(item, speedCount, getSpeed(), wantOn ? speedCount : 0);
            SOLNOTECPoolPartValue speedValue = null;
            if (speedCount > 1)
            {
                speedValue = part.addValue("Speed", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, "On/Off", true);
                speedValue.available = labels.Take(speedCount + 1).ToList();
                speedValue.onSetText = val =>
                {
                    int wanted = Array.IndexOf(labels, val);
                    if (wanted >= 0 && wanted <= speedCount)
                    {
                        setSpeed(item, speedCount, getSpeed(), wanted);
                    }
                };
            }
            valueBindings[device.ID] = () =>
            {
                int speed = Math.Min(getSpeed(), speedCount);
                onValue.isOn = speed > 0;
                if (speedValue != null)
                {
                    speedValue.text = labels[speed];
                }
            };
            valueBindings[device.ID]();
            return device;
        }
        /// <summary>
        /// Each press moves the motor one step around speedCount + 1 states, so the count is
        /// (wanted - current) taken modulo that, kept non-negative. For a two-speed pump from High
        /// (2) to Low (1): ((-1 % 3) + 3) % 3 = 2 presses, going High, Off, Low.
        /// </summary>
        private void setSpeed(byte item, int speedCount, int current, int wanted)
        {
            onConsole?.Invoke($"setSpeed {Address} item 0x{item:x2} current {current} wanted {wanted} speeds {speedCount}");
            int presses = ((wanted - current) % (speedCount + 1) + speedCount + 1) % (speedCount + 1);
            if (presses > 0)
            {
                Toggle(item, presses);
            }
        }
        private SOLNOTECBaseDevice createLight(int light, string name, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            return createRelay(
                $"Light{light + 1}",
                name,
                SOLNOTECPoolPartPartType.PoolLights,
                (byte)(tLight1 + light),
                () => Status.Lights[light],
                existing);
        }
        /// <summary>
        /// The relay is toggled only when its current state differs from the one asked for, and
        /// requests are ignored until a status has arrived.
        /// </summary>
        private SOLNOTECBaseDevice createRelay(string id, string name, SOLNOTECPoolPartPartType type, byte item, Func<bool> getter, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            SOLNOTECPoolPartDevice device = createPartDevice(id, name, type, existing);
            SOLNOTECPoolPart part = device.Capabilities.poolPart;
            SOLNOTECPoolPartValue onOff = part.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            onOff.onSetOn = wantOn =>
            {
                if (Status != null && getter() != wantOn)
                {
                    Toggle(item, 1);
                }
            };
            valueBindings[device.ID] = () =>
            {
                onOff.isOn = getter();
            };
            valueBindings[device.ID]();
            return device;
        }
        /// <summary>
        /// Read-only view of the circulation flag from status; it is created only when the layout
        /// reports circulation.
        /// </summary>
        private SOLNOTECBaseDevice createCirculation(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            const string id = "SpaCirculation";
            SOLNOTECPoolPartDevice device = createPartDevice(id, "Pump Circulation", SOLNOTECPoolPartPartType.FilterPump, existing);
            SOLNOTECPoolPart part = device.Capabilities.poolPart;
            SOLNOTECPoolPartValue onOff = part.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, false);
            valueBindings[device.ID] = () =>
            {
                onOff.isOn = Status.isCirculation;
            };
            valueBindings[device.ID]();
            return device;
        }
        #endregion
        #region Diagnostics
        /// <summary>
        /// The exception is not passed on; only onInvalidIP is raised.
        /// </summary>
        private void badIP(Exception exception)
        {
            onInvalidIP?.Invoke();
        }
        /// <summary>
        /// Getter for the Hold relay built in updateController.
        /// </summary>
        private bool isOnHold()
        {
            return Status.isHold;
        }
        #endregion
    }
}
