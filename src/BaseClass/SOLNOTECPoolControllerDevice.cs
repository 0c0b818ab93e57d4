/*
 * A device whose constructor gives it a pool-controller capability, with empty part and pool
 * lists.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPoolControllerDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolControllerDevice()
        {
            Capabilities.SetPoolController(new SOLNOTECPoolController());
        }
    }
}
