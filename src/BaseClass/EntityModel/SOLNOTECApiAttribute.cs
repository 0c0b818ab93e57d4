using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Names the API under which an entity-model class is published.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SOLNOTECApiAttribute : Attribute
    {
        string _name;

        public SOLNOTECApiAttribute(string name)
        {
            _name = name;
        }

        public string name { get { return _name; } }
    }
}
