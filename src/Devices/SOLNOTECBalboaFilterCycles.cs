/*
 * Decodes an eight-byte filter schedule into two start times and two durations, each built from an
 * hours byte and a minutes byte, plus an enable flag for the second cycle. Values are set only by
 * parse, and ToString inserts "not" when cycle 2 is disabled.
 */
using System;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECBalboaFilterCycles
    {
        TimeSpan _start1;
        TimeSpan _length1;
        bool _isEnabled2;
        TimeSpan _start2;
        TimeSpan _length2;

        public SOLNOTECBalboaFilterCycles()
        {
        }

        public TimeSpan Start1 { get { return _start1; } }
        void SetStart1(TimeSpan b) { _start1 = b; }

        public TimeSpan Length1 { get { return _length1; } }
        void SetLength1(TimeSpan b) { _length1 = b; }

        public bool isEnabled2 { get { return _isEnabled2; } }
        void SetEnabled2(bool b) { _isEnabled2 = b; }

        public TimeSpan Start2 { get { return _start2; } }
        void SetStart2(TimeSpan b) { _start2 = b; }

        public TimeSpan Length2 { get { return _length2; } }
        void SetLength2(TimeSpan b) { _length2 = b; }

        public static SOLNOTECBalboaFilterCycles parse(byte[] d)
        {
            // Shorter input returns null; extra bytes are ignored.
            if (d.Length < 8) { return null; }

            SOLNOTECBalboaFilterCycles s = new SOLNOTECBalboaFilterCycles();
            // TimeSpan(h, m, 0) does not reject hours above 23 or minutes above 59; it normalizes
            // them, so 25:70 becomes one day, two hours and ten minutes.
            s.SetStart1(new TimeSpan(d[0], d[1], 0));
            s.SetLength1(new TimeSpan(d[2], d[3], 0));
            // Byte 4 is shared: its top bit enables cycle 2 and its low seven bits are cycle 2's
            // start hour, so 0x95 gives enabled with hour 21.
            s.SetEnabled2((d[4] & 0x80) != 0);
            s.SetStart2(new TimeSpan(d[4] & 0x7f, d[5], 0));
            s.SetLength2(new TimeSpan(d[6], d[7], 0));
            return s;
        }

        public override string ToString()
        {
            return string.Format("Start1:{0} Length:{1} {2} Start2:{3} Length:{4}",
                    Start1, Length1, isEnabled2 ? string.Empty : "not", Start2, Length2);
        }
    }
}
