/*
 * Holds a discovered device's name, MAC and address as settable strings that start empty, and
 * joins them with single spaces for display, so unset fields leave runs of spaces.
 */
namespace SOLNOTEC.Devices
{
    public class SOLNOTECBalboaFound
    {
        string _Name = string.Empty;
        string _MAC = string.Empty;
        string _Address = string.Empty;

        public SOLNOTECBalboaFound()
        {
        }

        public string Name { get { return _Name; } set { _Name = value; } }

        public string MAC { get { return _MAC; } set { _MAC = value; } }

        public string Address { get { return _Address; } set { _Address = value; } }

        public override string ToString()
        {
            return Name + " " + MAC + " " + Address;
        }
    }
}
