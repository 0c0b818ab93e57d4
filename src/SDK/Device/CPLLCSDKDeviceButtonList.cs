/*
 * Base for a device's button list: it keeps the owner and the list-buttons device it was built
 * with, and asks the subclass once, during construction, for the UI list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's list of buttons. The subclass makes the list itself in newList.
    /// </summary>
    public abstract class CPLLCSDKDeviceButtonList
    {
        readonly ICPLLCOwner _owner;
        readonly SOLNOTECListButtonsDevice _device;
        protected CPLLCSDKExtensionUIButtonList _list;
        public Action<string> onConsole;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            // newList runs inside this base constructor, before the subclass constructor's body,
            // so it must not rely on fields that the subclass constructor sets.
            _list = newList(item, number);
        }

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);

        public ICPLLCOwner owner()
        {
            return _owner;
        }

        public SOLNOTECListButtonsDevice device()
        {
            return _device;
        }

        /// <summary>
        /// Returns the same device as device(), typed as the base device.
        /// </summary>
        public SOLNOTECBaseDevice topology()
        {
            return _device;
        }
    }
}
