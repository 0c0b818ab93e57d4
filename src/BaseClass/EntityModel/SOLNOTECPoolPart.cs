using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECPoolPart
    {
        SOLNOTECPoolPartPartType _type;
        List<SOLNOTECPoolPartValue> _values = new List<SOLNOTECPoolPartValue>();
        List<string> _properties = new List<string>();

        public SOLNOTECPoolPartPartType type { get { return _type; } set { _type = value; } }

        public List<SOLNOTECPoolPartValue> values { get { return _values; } }

        public List<string> properties { get { return _properties; } }

        /// <summary>
        /// A value of the same name is replaced in its place, so a part rebuilt after a changed
        /// layout never holds two values of one name.
        /// </summary>
        public SOLNOTECPoolPartValue addValue(string name, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint renderHint, string parent, bool isSettable)
        {
            SOLNOTECPoolPartValue value = new SOLNOTECPoolPartValue(name, kind, renderHint, parent, isSettable);
            int index = values.FindIndex(x => x.name == name);
            if (index >= 0)
            {
                values[index] = value;
            }
            else
            {
                values.Add(value);
            }
            return value;
        }
    }
}
