/*
 * A device whose constructor gives it a pool-part capability with no values yet.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPoolPartDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolPartDevice()
        {
            Capabilities.SetPoolPart(new SOLNOTECPoolPart());
        }
    }
}
