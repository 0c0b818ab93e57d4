/*
 * Makes a button-list device whose list is an interlock list, then passes reads of the current
 * value and mode changes on to that list, logging through onConsole.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock<{0}>::newList (item={1}, number={2})", this.topology().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(this.owner(), this.device().coverType, 100, item, number);
        }

        /// <summary>
        /// Gives an empty string when _list is null or not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Only logs when _list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock<" + this.topology().Name + ">::setMode (" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
