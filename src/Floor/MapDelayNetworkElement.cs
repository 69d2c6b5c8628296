/*
 * Delays the base class's server-side spawn by a random number of seconds, so placed network
 * objects appear after a short wait instead of immediately in Awake.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Floor
{
    /// <summary> 맵 배치용. 서버만 인스턴스 스폰 </summary>
    public class MapDelayNetworkElement : MapNetworkElement
    {

        [SerializeField]
        private Vector2 _delaySeconds = new Vector2(1, 1);
        protected override void SpawnElement()
        {
            DelayedSpawn().Forget();
        }

        private async UniTask DelayedSpawn()
        {
            // Float Random.Range includes both ends, so the default (1, 1) waits exactly one
            // second; the base method still applies all its server and condition checks after the
            // wait.
            await UniTask.Delay(TimeSpan.FromSeconds(UnityEngine.Random.Range(_delaySeconds.x, _delaySeconds.y)));
            base.SpawnElement();
        }
    }
}
