/*
 * Decodes a packed equipment payload of at least five bytes into per-device settings: pumps and
 * blowers as two-bit levels, and lights, aux outputs and misters as on/off flags, plus a
 * circulation flag. The static parse creates an instance and writes straight into the arrays that
 * the getters return. ToString renders every array on one line.
 */
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECBalboaEquipment
    {
        bool _hasCirculation;
        int[] _pumps = new int[8];
        int[] _blowers = new int[2];
        bool[] _lights = new bool[4];
        bool[] _aux = new bool[4];
        bool[] _misters = new bool[3];

        public SOLNOTECBalboaEquipment()
        {
        }

        public int[] Pumps { get { return _pumps; } }
        void SetPumps(int[] b) { _pumps = b; }

        public int[] Blowers { get { return _blowers; } }
        void SetBlowers(int[] b) { _blowers = b; }

        public bool[] Lights { get { return _lights; } }
        void SetLights(bool[] b) { _lights = b; }

        public bool[] Aux { get { return _aux; } }
        void SetAux(bool[] b) { _aux = b; }

        public bool[] Misters { get { return _misters; } }
        void SetMisters(bool[] b) { _misters = b; }

        public bool hasCirculation { get { return _hasCirculation; } }
        void SetCirculation(bool b) { _hasCirculation = b; }

        public static SOLNOTECBalboaEquipment parse(byte[] d)
        {
            // Input shorter than five bytes yields null instead of a partial object; bytes past
            // index 4 are ignored.
            if (d.Length < 5) { return null; }

            SOLNOTECBalboaEquipment e = new SOLNOTECBalboaEquipment();
            for (int i = 0; i < 4; i++)
            {
                // Byte 0 holds pumps 0–3, two bits each from the low end: d[0]=0x39 (00111001)
                // gives pump0=1, pump1=2, pump2=3, pump3=0.
                e.Pumps[i] = (d[0] >> i * 2) & 0x3;
                e.Aux[i] = ((d[4] >> i) & 0x1) != 0;
            }
            // Only lights 0–2 are read, from the bit pairs 0–1, 6–7 and 4–5 of byte 2; any
            // non-zero pair counts as on, and Lights[3] stays false.
            e.Lights[0] = (d[2] & 3) != 0;
            e.Lights[1] = ((d[2] >> 6) & 3) != 0;
            e.Lights[2] = ((d[2] >> 4) & 3) != 0;
            // Pumps 4–7 come from byte 1 in a non-sequential order: bits 0–1, 6–7, 4–5, then 2–3.
            e.Pumps[4] = d[1] & 3;
            e.Pumps[5] = (d[1] >> 6) & 3;
            e.Pumps[6] = (d[1] >> 4) & 3;
            e.Pumps[7] = (d[1] >> 2) & 3;
            e.Blowers[0] = d[3] & 3;
            e.Blowers[1] = (d[3] >> 2) & 3;
            // Circulation is the top bit of byte 3, above the two blower pairs in bits 0–3.
            e.SetCirculation(d[3] >> 7 != 0);
            // Misters use bits 4–6 of byte 4, directly above the four aux bits decoded in the
            // first loop.
            for (int i = 0; i < 3; i++) { e.Misters[i] = ((d[4] >> (i + 4)) & 0x1) != 0; }
            return e;
        }

        public override string ToString()
        {
            return string.Format("Pumps{{ {0} }} Blowers{{ {1}, {2} }}",
                    string.Join(", ", Pumps.Select(i => i.ToString()).ToArray()),
                    Blowers[0], Blowers[1]) +
                " Lights{ " + string.Join(", ", Lights.Select(b => b.ToString()).ToArray()) +
                " } Aux{ " + string.Join(", ", Aux.Select(b => b.ToString()).ToArray()) +
                " " + string.Format("}} Misters{{ {0} }} Circulation=[{1}]",
                    string.Join(", ", Misters.Select(b => b.ToString()).ToArray()), hasCirculation);
        }
    }
}
