/*
 * Holds a device's pool, pool-part and pool-controller capabilities behind public getters; only
 * code in the same assembly can set them, as the device subclasses' constructors do.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Each capability is null unless the device is of that kind.
    /// </summary>
    public class SOLNOTECCapabilities
    {
        SOLNOTECPool _pool;
        SOLNOTECPoolPart _poolPart;
        SOLNOTECPoolController _poolController;

        public SOLNOTECPool pool { get { return _pool; } }
        /// <summary>
        /// Replaces the capability; passing null takes it away again.
        /// </summary>
        internal void SetPool(SOLNOTECPool b) { _pool = b; }

        public SOLNOTECPoolPart poolPart { get { return _poolPart; } }
        internal void SetPoolPart(SOLNOTECPoolPart b) { _poolPart = b; }

        public SOLNOTECPoolController poolController { get { return _poolController; } }
        internal void SetPoolController(SOLNOTECPoolController b) { _poolController = b; }
    }
}
