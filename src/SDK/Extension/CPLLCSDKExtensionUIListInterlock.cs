using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which one mode is current at a time. Current is empty before any mode is
    /// set.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        string _coverType;
        int _code;
        string _current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int code, string item, int number) : base(owner, item, number)
        {
            _coverType = coverType;
            _code = code;
        }

        public string coverType { get { return _coverType; } }

        public int code { get { return _code; } }

        public string Current { get { return _current; } }

        public void setMode(string mode)
        {
            _current = mode;
        }
    }
}
