/*
 * Decodes a status payload of at least 21 bytes into a snapshot of the spa: mode, clock, display
 * and heat settings, current and target temperature, and the levels of pumps, blowers, lights,
 * misters and aux outputs. Parse reads the display flags before the temperatures because the
 * Celsius bit decides how the temperature bytes are scaled. It then fills the preallocated arrays
 * in place. Raw temperature bytes are kept next to the scaled values, and ToString prints the
 * whole snapshot on one line.
 */
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECBalboaStatus
    {
        int _state;
        bool _isPriming;
        double? _temperature;
        double _target;
        int _targetRaw;
        int? _currentRaw;
        int _hour;
        int _min;
        int _heatMode;
        bool _isCelsius;
        bool _is24Hour;
        bool _isFilter1;
        bool _isFilter2;
        bool _isHighRange;
        int _heatState;
        int[] _pumps = new int[8];
        bool _isCirculation;
        int[] _blowers = new int[2];
        bool[] _lights = new bool[4];
        bool[] _misters = new bool[3];
        bool[] _aux = new bool[4];

        public SOLNOTECBalboaStatus()
        {
        }

        public int State { get { return _state; } }
        void SetState(int b) { _state = b; }

        /// <summary>
        /// Hold is recognised only as State 5; other State codes have no named property.
        /// </summary>
        public bool isHold { get { return State == 5; } }

        public bool isPriming { get { return _isPriming; } }
        void SetPriming(bool b) { _isPriming = b; }

        public double? Temperature { get { return _temperature; } }
        void SetTemperature(double? b) { _temperature = b; }

        public double Target { get { return _target; } }
        void SetTarget(double b) { _target = b; }

        public int TargetRaw { get { return _targetRaw; } }
        void SetTargetRaw(int b) { _targetRaw = b; }

        /// <summary>
        /// Null when the spa has no reading (0xFF).
        /// </summary>
        public int? CurrentRaw { get { return _currentRaw; } }
        void SetCurrentRaw(int? b) { _currentRaw = b; }

        public int Hour { get { return _hour; } }
        void SetHour(int b) { _hour = b; }

        public int Minute { get { return _min; } }
        void SetMinute(int b) { _min = b; }

        public int HeatMode { get { return _heatMode; } }
        void SetHeatMode(int b) { _heatMode = b; }

        public bool isCelsius { get { return _isCelsius; } }
        void SetCelsius(bool b) { _isCelsius = b; }

        public bool is24Hour { get { return _is24Hour; } }
        void Set24Hour(bool b) { _is24Hour = b; }

        public bool isFilter1 { get { return _isFilter1; } }
        void SetFilter1(bool b) { _isFilter1 = b; }

        public bool isFilter2 { get { return _isFilter2; } }
        void SetFilter2(bool b) { _isFilter2 = b; }

        public bool isHighRange { get { return _isHighRange; } }
        void SetHighRange(bool b) { _isHighRange = b; }

        public int HeatState { get { return _heatState; } }
        void SetHeatState(int b) { _heatState = b; }

        public int[] Pumps { get { return _pumps; } }
        void SetPumps(int[] b) { _pumps = b; }

        public bool isCirculation { get { return _isCirculation; } }
        void SetCirculation(bool b) { _isCirculation = b; }

        public int[] Blowers { get { return _blowers; } }
        void SetBlowers(int[] b) { _blowers = b; }

        public bool[] Lights { get { return _lights; } }
        void SetLights(bool[] b) { _lights = b; }

        public bool[] Misters { get { return _misters; } }
        void SetMisters(bool[] b) { _misters = b; }

        public bool[] Aux { get { return _aux; } }
        void SetAux(bool[] b) { _aux = b; }

        public static SOLNOTECBalboaStatus parse(byte[] d)
        {
            // Anything under 21 bytes returns null because the target temperature sits at index
            // 20.
            if (d.Length < 21) { return null; }

            SOLNOTECBalboaStatus s = new SOLNOTECBalboaStatus();
            s.SetState(d[0]);
            // Priming only when byte 1 is exactly 1; any other value reads as not priming.
            s.SetPriming(d[1] == 1);
            // The top bit of byte 3 is masked off before the value is used as the hour.
            s.SetHour(d[3] & 0x7f);
            s.SetMinute(d[4]);
            s.SetHeatMode(d[5] & 3);
            s.SetCelsius((d[9] & 0x01) != 0);
            s.Set24Hour((d[9] & 0x02) != 0);
            s.SetFilter1((d[9] & 0x04) != 0);
            s.SetFilter2((d[9] & 0x08) != 0);
            s.SetHighRange((d[10] >> 2 & 1) != 0);
            s.SetHeatState((d[10] >> 4) & 3);
            // In Celsius the bytes count half degrees, so raw 77 gives 38.5; in Fahrenheit they
            // are whole degrees. This must come after SetCelsius, or the divisor would use the
            // default false.
            double divisor = s.isCelsius ? 2.0 : 1.0;
            // A current-temperature byte of 0xFF means no reading and becomes null. The target
            // gets no such check, so a raw 255 target yields 127.5 or 255.
            s.SetTemperature(d[2] != 0xFF ? (double?)(d[2] / divisor) : null);
            s.SetTarget(d[20] / divisor);
            s.SetCurrentRaw(d[2] != 0xFF ? (int?)d[2] : null);
            s.SetTargetRaw(d[20]);
            for (int i = 0; i < 4; i++)
            {
                // Pumps 0–3 and 4–7 are two-bit levels taken from the low end of bytes 11 and 12;
                // a light is on when its bit pair in byte 14 is non-zero.
                s.Pumps[i] = (d[11] >> i * 2) & 3;
                s.Pumps[i + 4] = (d[12] >> i * 2) & 3;
                s.Lights[i] = ((d[14] >> i * 2) & 3) != 0;
                // Byte 15 is split: misters in bits 0–2 and aux outputs in bits 3–6.
                s.Aux[i] = ((d[15] >> (i + 3)) & 0x01) != 0;
            }
            for (int i = 0; i < 3; i++) { s.Misters[i] = ((d[15] >> i) & 0x01) != 0; }
            // Byte 13 packs circulation in bits 0–1, with blower 0 and blower 1 in the next two
            // bit pairs.
            s.SetCirculation((d[13] & 0x03) != 0);
            s.Blowers[0] = (d[13] >> 2) & 0x03;
            s.Blowers[1] = (d[13] >> 4) & 0x03;
            return s;
        }

        public override string ToString()
        {
            // Placeholder {2} supplies the unit after both temperatures, and a null Temperature
            // prints as nothing before the unit.
            return string.Format("Temp={0}{2} Target={1}{2}{3} Heat={4}:{5} State={6} ",
                        Temperature, Target,
                        isCelsius ? "°C" : "°F",
                        isHighRange ? "/Hi" : "/Lo",
                        HeatMode, HeatState,
                        State) +
                    string.Format("Pumps{{ {0} }} CIRCULATION={1} Blowers{{ {2}, {3} }}",
                        string.Join(", ", Pumps.Select(i => i.ToString()).ToArray()), isCirculation,
                        Blowers[0], Blowers[1]) +
                    " Lights{ " + string.Join(", ", Lights.Select(b => b.ToString()).ToArray()) +
                    " } Misters{ " + string.Join(", ", Misters.Select(b => b.ToString()).ToArray()) +
                    " " + string.Format("}} Aux{{ {0} }} Filter[{1} {2}] Time=[{3}:{4}]",
                        string.Join(", ", Aux.Select(b => b.ToString()).ToArray()),
                        isFilter1, isFilter2, Hour, Minute);
        }
    }
}
