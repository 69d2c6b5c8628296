/*
 * Places a networked object in a map from a scene marker: on the server it spawns the prefab at
 * the marker's position and rotation, either in Awake or when asked, and on destroy it tears the
 * spawned instance down again. Items are spawned as drops through the item data, living entities
 * and other prefabs come from the network pool, and both kinds can be put in underworld mode.
 * After a spawn the instance's floor-ready components are cached, and OnFloorReady forwards the
 * signal to them once. Listeners can get the spawned object through OnSpawned, or through
 * GetNetworkObject if they subscribe late.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

namespace Floor
{
    /// <summary>맵 배치용. 서버만 인스턴스 스폰</summary>
    [ExecuteAlways]
    [PrefabLabel("MapNetworkElement")]
    public class MapNetworkElement : MonoBehaviour, IFloorReady
    {
        [Tooltip("씬 뷰에 미리보기로 표시할 프리팹")]
        public NetworkIdentity prefab;

        [NonSerialized]
        private GameObject _instance;

        [NonSerialized]
        private IFloorReady[] _floorReadyComponent;

        /// <summary>
        /// Default effect loaded by resource path, used when no override effect is set.
        /// </summary>
        private readonly LazyResource<GameObject> _itemSpawnEffect = new("Network/NetworkItemSpawnEffect");
        [FormerlySerializedAs("_isUnderworldMode")]
        [SerializeField] private bool isUnderworldMode = true;
        [SerializeField] private bool _isSpawnEffect = true;
        [SerializeField] private GameObject _overrideSpawnEffect;
        public event Action<GameObject> OnSpawned;

        /// <summary>
        /// A handler added after the spawn gets the existing instance at once. A handler added
        /// before the spawn waits in OnSpawned, which fires once and is then cleared.
        /// </summary>
        public event Action<GameObject> GetNetworkObject
        {
            add
            {
                if (_instance != null && value != null) value(_instance);
                OnSpawned += value;
            }
            remove => OnSpawned -= value;
        }
        [FormerlySerializedAs("PreviewInEditor")]
        public bool previewInEditor = true;
        [FormerlySerializedAs("SpawnManually")]
        public bool spawnManually;


        /// <summary>
        /// Because of ExecuteAlways this also runs in the editor, where the NetworkServer.active
        /// check in SpawnElement stops any spawn.
        /// </summary>
        protected virtual void Awake()
        {
            if (spawnManually) return;
            SpawnElement();

            
        }

        protected virtual void SpawnElement()
        {
            // Nothing spawns on clients, when a subclass rejects the condition, without a prefab,
            // or when the object's scene has no name.
            if (!NetworkServer.active || !IsSpawnCondition() || prefab == null ||
                gameObject.scene.name == null) return;

            _instance = SpawnByType();
            _instance.transform.localScale = transform.localScale;

            if (_instance == null) return;

            // The static list is shared by every element and cleared before and after use, so no
            // list is allocated per spawn. The includeInactive flag also collects disabled
            // children.
            FloorReadyCache.Clear();
            _instance.GetComponentsInChildren(true, FloorReadyCache);
            _floorReadyComponent = FloorReadyCache.ToArray();
            FloorReadyCache.Clear();

            OnSpawned?.Invoke(_instance);
            // Clearing the event makes each listener fire at most once.
            OnSpawned = null;
        }

        /// <summary>
        /// Items go through ItemDataExtension.Spawn as a drop at the 2D position. Prefabs with a
        /// LivingEntity, and any other prefab, are taken from the network pool.
        /// </summary>
        GameObject SpawnByType()
        {

            if(prefab.TryGetComponent<Item>(out var item))
            {
                var it = ItemDataExtension.Spawn(item.Data, (Vector2)transform.position, transform.rotation, float.NaN, ItemSpawnType.Drop);
                if (isUnderworldMode)
                {
                    it.EnableUnderworldMode();
                }
                return it.gameObject;

            }else if (prefab.TryGetComponent<LivingEntity>(out var livingEntity))
            {
                var it = NetworkPoolManager.Get(prefab, transform.position, transform.rotation);
                if (isUnderworldMode)
                {
                    // The flag is set on the pooled instance's component.
                    it.gameObject.GetComponent<LivingEntity>().EnableUnderworldMode();
                }

                return it.gameObject;
            }


            return NetworkPoolManager.Get(prefab, transform.position, transform.rotation).gameObject;
        }

        private static readonly List<IFloorReady> FloorReadyCache = new();

        /// <summary>자식 중 IFloorReady를 구현한 오브젝트에게 신호 전달</summary>
        public void OnFloorReady()
        {
            // Before any spawn this does nothing. After the first call the array is nulled, so
            // later calls do nothing too.
            if (_floorReadyComponent == null) return;
            foreach (var component in _floorReadyComponent) component.OnFloorReady();
            _floorReadyComponent = null;
        }

        /// <summary>서버 전용.</summary>
        public void SpawnElementAndReady()
        {
            // The effect is created before the spawn is attempted, so it plays even when
            // SpawnElement returns early.
            if(_isSpawnEffect)
            {
                var effect = _overrideSpawnEffect != null ? _overrideSpawnEffect : _itemSpawnEffect.Value;
                NetworkSingleton<EffectManager>.Instance.CreateEffect(effect, transform.position,
                    Quaternion.identity);
            }
            SpawnElement();
            OnFloorReady();
        }

        /// <summary>하위 클래스에서 스폰 조건 오버라이드 가능</summary>
        protected virtual bool IsSpawnCondition() => true;

        void OnDestroy()
        {
            // Only the server cleans up, and an item that a holder has picked up stays alive after
            // the marker is gone.
            if (_instance == null || !NetworkServer.active) return;

            if(_instance.TryGetComponent<Item>(out var item) && item.Holder != null) // 플레이어가 소유한경우 무시
            {
                return;
            }
            

            NetworkServer.Destroy(_instance);
            Destroy(_instance);
        }

        private void OnDrawGizmos()
        {
            Gizmos.DrawIcon(transform.position, "Mirror Icon");
        }
    }
}
