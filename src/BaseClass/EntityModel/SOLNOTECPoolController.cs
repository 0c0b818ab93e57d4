using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// The lists start empty, not null, because a controller's first update reads them.
    /// </summary>
    public class SOLNOTECPoolController
    {
        bool _isPoolController;
        List<SOLNOTECBaseDevice> _parts = new List<SOLNOTECBaseDevice>();
        List<SOLNOTECBaseDevice> _pools = new List<SOLNOTECBaseDevice>();

        public bool isPoolController { get { return _isPoolController; } set { _isPoolController = value; } }

        public List<SOLNOTECBaseDevice> parts { get { return _parts; } set { _parts = value; } }

        public List<SOLNOTECBaseDevice> pools { get { return _pools; } set { _pools = value; } }
    }
}
