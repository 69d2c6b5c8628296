/*
 * Base for network behaviours that finish their assigned map through Resolve.
 */
using Mirror;

namespace Floor
{
    public abstract class UnderworldResolver : NetworkBehaviour
    {
        public UnderworldMap map;

        protected void Resolve()
        {
            map.Resolve();
        }
    }
}
