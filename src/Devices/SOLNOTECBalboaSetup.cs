/*
 * Reads low and high temperature range limits from a setup payload and formats them as two degree
 * ranges.
 */
namespace SOLNOTEC.Devices
{
    public class SOLNOTECBalboaSetup
    {
        int _lowMin;
        int _lowMax;
        int _highMin;
        int _highMax;

        public SOLNOTECBalboaSetup()
        {
        }

        public int LowMin { get { return _lowMin; } }
        void SetLowMin(int b) { _lowMin = b; }

        public int LowMax { get { return _lowMax; } }
        void SetLowMax(int b) { _lowMax = b; }

        public int HighMin { get { return _highMin; } }
        void SetHighMin(int b) { _highMin = b; }

        public int HighMax { get { return _highMax; } }
        void SetHighMax(int b) { _highMax = b; }

        public static SOLNOTECBalboaSetup parse(byte[] d)
        {
            // Six bytes are needed because the limits sit at indexes 2–5; bytes 0 and 1 are not
            // read.
            if (d.Length < 6) { return null; }

            SOLNOTECBalboaSetup ss = new SOLNOTECBalboaSetup();
            ss.SetLowMin(d[2]);
            ss.SetLowMax(d[3]);
            ss.SetHighMin(d[4]);
            ss.SetHighMax(d[5]);
            return ss;
        }

        public override string ToString()
        {
            // No unit is read, so degrees print bare; doubled braces produce literal braces,
            // giving for example "Low:{ 50°-99° } High:{ 80°-104° }".
            return string.Format("Low:{{ {0}°-{1}° }} High:{{ {2}°-{3}° }}",
                LowMin, LowMax,
                HighMin, HighMax);
        }
    }
}
