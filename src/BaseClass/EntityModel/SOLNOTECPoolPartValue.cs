/*
 * Holds one named value of a pool part. Its name, kind, render hint, parent and settable flag are
 * fixed when it is constructed. The driver writes the current state: text, on/off, a reading with
 * its range, and the allowed choices. The host writes back only through the setter delegate that
 * matches kind.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// One value of a pool part. The host sets it through the setter that matches its kind.
    /// </summary>
    public class SOLNOTECPoolPartValue
    {
        string _name;
        SOLNOTECPoolValueKind _kind;
        SOLNOTECPoolPartRenderHint _renderHint;
        string _parent;
        bool _isSettable;
        string _text;
        string _verb;
        bool _isOn;
        /// <summary>
        /// True only while rangeValue holds a reading; setTemperature clears it when the raw
        /// reading is missing, and a host then shows text instead.
        /// </summary>
        bool _isRange;
        double _rangeValue;
        SOLNOTECRange _range;
        List<string> _available = new List<string>();
        /// <summary>
        /// Each setter stays null unless the driver assigns it, so a host has to check before
        /// invoking.
        /// </summary>
        public Action<double> onSetNumber;
        public Action<string> onSetText;
        public Action<bool> onSetOn;

        public SOLNOTECPoolPartValue(string name, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint renderHint, string parent, bool isSettable)
        {
            _name = name;
            _kind = kind;
            _renderHint = renderHint;
            _parent = parent;
            _isSettable = isSettable;
        }

        public string name { get { return _name; } }

        public SOLNOTECPoolValueKind kind { get { return _kind; } }

        public SOLNOTECPoolPartRenderHint renderHint { get { return _renderHint; } }

        public string parent { get { return _parent; } }

        public bool isSettable { get { return _isSettable; } }

        public string text { get { return _text; } set { _text = value; } }

        public string verb { get { return _verb; } set { _verb = value; } }

        public bool isOn { get { return _isOn; } set { _isOn = value; } }

        public bool isRange { get { return _isRange; } set { _isRange = value; } }

        public double rangeValue { get { return _rangeValue; } set { _rangeValue = value; } }

        public SOLNOTECRange range { get { return _range; } set { _range = value; } }

        /// <summary>
        /// Starts empty, not null; hosts show the choices only when the list has entries.
        /// </summary>
        public List<string> available { get { return _available; } set { _available = value; } }
    }
}
