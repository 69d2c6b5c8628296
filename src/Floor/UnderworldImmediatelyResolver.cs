/*
 * When the floor is ready, waits in the background until the map reports running on the server,
 * then resolves it.
 */
using Cysharp.Threading.Tasks;

namespace Floor
{
    public class UnderworldImmediatelyResolver : UnderworldResolver, IFloorReady
    {
        public void OnFloorReady()
        {
            ResolveAsync().Forget();
        }

        private async UniTask ResolveAsync()
        {
            await UniTask.WaitUntil(map, state => state.isServer);
            Resolve();
        }
    }
}
