/*
 * A device whose constructor gives it a pool capability with an empty part list.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPoolDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolDevice()
        {
            Capabilities.SetPool(new SOLNOTECPool());
        }
    }
}
