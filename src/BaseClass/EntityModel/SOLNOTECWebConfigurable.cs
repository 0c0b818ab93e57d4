/*
 * Holds a boolean flag, true by default, and a URL string, empty by default; both setters store
 * values unchecked, so the flag and the string can disagree.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        // properties
        bool _hasURL = true;
        string _url = String.Empty;

        // ctor
        public SOLNOTECWebConfigurable()
        {
        }

        // getters & setters
        public bool hasUrl
        {
            get { return _hasURL; }
            set { _hasURL = value; }
        }

        public string url
        {
            get { return _url; }
            set { _url = value; }
        }

    }
}
