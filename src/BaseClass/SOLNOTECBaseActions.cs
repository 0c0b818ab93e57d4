using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a device driver: what it knows of the device, and the callbacks to its host.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        string _Address = string.Empty;
        bool _isOnline;
        bool _isCentigrade;
        string _FirmwareVersion = string.Empty;
        string _Model = string.Empty;
        string _MAC = string.Empty;
        public Action<string> onConsole;
        public Action<string> onError;
        public Action<string, Exception> onException;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onInvalidIP;

        public string Address { get { return _Address; } protected set { _Address = value; } }

        public bool isOnline { get { return _isOnline; } protected set { _isOnline = value; } }

        public bool isCentigrade { get { return _isCentigrade; } protected set { _isCentigrade = value; } }

        public string FirmwareVersion { get { return _FirmwareVersion; } protected set { _FirmwareVersion = value; } }

        public string Model { get { return _Model; } protected set { _Model = value; } }

        public string MAC { get { return _MAC; } protected set { _MAC = value; } }

        public abstract void Dispose();

        /// <summary>
        /// Puts a raw reading on the value in display units: Celsius readings are half degrees.
        /// A missing reading leaves the value without a number.
        /// </summary>
        protected void setTemperature(SOLNOTECPoolPartValue value, SOLNOTECRange range, int? raw, string verb)
        {
            value.range = range;
            value.verb = verb;
            value.isRange = raw.HasValue;
            if (raw.HasValue)
            {
                value.rangeValue = isCentigrade ? raw.Value / 2.0 : raw.Value;
            }
        }
    }
}
