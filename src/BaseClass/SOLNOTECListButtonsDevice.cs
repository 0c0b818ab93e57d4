namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons, drawn with its cover type.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        string _coverType = string.Empty;

        public string coverType { get { return _coverType; } set { _coverType = value; } }
    }
}
