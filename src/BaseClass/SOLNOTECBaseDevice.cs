/*
 * Common record of a published device: identity and description strings, an availability flag and
 * a capability object. Each subclass fills one capability in its constructor, and a host tells a
 * device's kind by which capability is not null.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device published to the host. Its capabilities say what kind of device it is.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        /// <summary>
        /// The strings start empty rather than null, so they can be printed or compared before the
        /// driver sets them.
        /// </summary>
        string _ID = string.Empty;
        string _Name = string.Empty;
        string _Manufacturer = string.Empty;
        string _Model = string.Empty;
        string _Address = string.Empty;
        string _FirmwareVersion = string.Empty;
        bool _isAvailable;
        /// <summary>
        /// Created with the device and exposed without a setter, so the capability object stays the
        /// same; only its internal setters change which capabilities are present.
        /// </summary>
        SOLNOTECCapabilities _Capabilities = new SOLNOTECCapabilities();

        public string ID { get { return _ID; } set { _ID = value; } }

        public string Name { get { return _Name; } set { _Name = value; } }

        public string Manufacturer { get { return _Manufacturer; } set { _Manufacturer = value; } }

        public string Model { get { return _Model; } set { _Model = value; } }

        public string Address { get { return _Address; } set { _Address = value; } }

        public string FirmwareVersion { get { return _FirmwareVersion; } set { _FirmwareVersion = value; } }

        public bool isAvailable { get { return _isAvailable; } set { _isAvailable = value; } }

        public SOLNOTECCapabilities Capabilities { get { return _Capabilities; } }
    }
}
