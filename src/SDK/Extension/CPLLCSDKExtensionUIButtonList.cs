using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A UI extension's list of number buttons for one item.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        ICPLLCOwner _owner;
        string _item;
        int _number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            _owner = owner;
            _item = item;
            _number = number;
        }

        public ICPLLCOwner owner { get { return _owner; } }

        public string item { get { return _item; } }

        public int number { get { return _number; } }
    }
}
