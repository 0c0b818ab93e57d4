/*
 * Holds a pool device's capability: its type, whether it is enabled and has sections, and the part
 * devices that belong to it.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECPool
    {
        SOLNOTECPoolType _type;
        bool _isEnabled;
        bool _hasSections;
        /// <summary>
        /// Starts empty, not null, so a pool's parts can be walked before any part is added.
        /// </summary>
        List<SOLNOTECBaseDevice> _parts = new List<SOLNOTECBaseDevice>();

        public SOLNOTECPoolType type { get { return _type; } set { _type = value; } }

        public bool isEnabled { get { return _isEnabled; } set { _isEnabled = value; } }

        public bool hasSections { get { return _hasSections; } set { _hasSections = value; } }

        public List<SOLNOTECBaseDevice> parts { get { return _parts; } set { _parts = value; } }
    }
}
