/*
 * Collects detected items into a networked collection session. A CircleDetector reports items, the
 * server checks them and records them in the current ItemCollectSession, and client RPCs mirror
 * the session start, each collected item and the session end. Every enabled collector sits in a
 * static list sorted by weight. Collectors that share a non-empty sharedId pass one session
 * between them through a static dictionary. StartSession must run on the server before anything is
 * collected; it sets the detector's wanted ids and turns detection on, and EndSession or
 * CancelSession turn it off.
 */
using System;
using System.Collections.Generic;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Events;
using ZLinq;
using ZLinq.Linq;

namespace ItemDetector
{
    public class ItemCollector : NetworkBehaviour
    {
        /// <summary>
        /// Raised from OnEnable and OnDisable. Both handlers are reset to null when a non-sub scene
        /// unloads, so subscribers must register again after such a load.
        /// </summary>
        public static event Action<ItemCollector> OnItemCollectorAdded;
        public static event Action<ItemCollector> OnItemCollectorRemoved;

        [SerializeField]
        private CircleDetector circleDetector;

        /// <summary>
        /// Sort key for ItemCollectors, lowest first; collectors with weights 2, 0 and 1 enabled in
        /// that order end up listed as 0, 1, 2.
        /// </summary>
        [SerializeField]
        private float weight;

        public Action<Item> OnItemCollect;
        public Action<ItemCollectSession, int> OnItemCollected;
        public Action<ItemCollectSession> OnSessionEnded;
        public Action<ItemCollectSession> OnSessionStarted;

        /// <summary>
        /// Each observable attaches its handler to the matching Action field on subscribe and
        /// detaches it on dispose, so invoking the Action pushes the value to every subscriber.
        /// </summary>
        public Observable<Item>                                                 ItemCollectObservable;
        public readonly Observable<(ItemCollectSession session, int dataIndex)> ItemCollectedObservable;
        public readonly Observable<ItemCollectSession>                          SessionEndedObservable;
        public readonly Observable<ItemCollectSession>                          SessionStartedObservable;

        private ItemCollectSession _session;

        /// <summary>
        /// IsAvailable on this value gates detection and collection, and ItemCollectSession.Empty
        /// is assigned whenever a session is cleared.
        /// </summary>
        public ItemCollectSession Session { get; protected set; }

        public bool IsAvailable
        {
            get
            {
                return Session.IsAvailable;
            }
        }

        public bool IsCollectedAllItems
        {
            get
            {
                return Session.IsCollectedAllItems;
            }
        }

        public CircleDetector Detector
        {
            get
            {
                return circleDetector;
            }
        }

        /// <summary>
        /// Holds every enabled collector in ascending weight order; entries are added in OnEnable
        /// and removed in OnDisable.
        /// </summary>
        public static readonly List<ItemCollector> ItemCollectors = new();
        /// <summary>
        /// Keyed by sharedId so every collector with the same id adopts one session when enabled;
        /// an entry is removed only by EndSession or CancelSession.
        /// </summary>
        private static readonly Dictionary<string, ItemCollectSession> SharedSessions = new();
        public bool                                                    isGainExp      = true;

        [SerializeField]
        protected bool isDestroyItem = true;

        [SerializeField]
        private string sharedId = string.Empty;

        public bool HasSharedId => !string.IsNullOrEmpty(sharedId);

        /// <summary>
        /// Filters ItemCollectors to those with an available session, keeping weight order, and
        /// re-evaluates each time it is enumerated.
        /// </summary>
        public static ValueEnumerable<ListWhere<ItemCollector>, ItemCollector> ActivatedItemCollectors => ItemCollectors.AsValueEnumerable().Where(x => x.Session.IsAvailable);

        public ItemCollector()
        {
            ItemCollectObservable    = Observable.FromEvent<Action<Item>, Item>(h => h, h => OnItemCollect += h, h => OnItemCollect -= h);
            // The two-argument handler is adapted into one tuple, so the Action's (session, index)
            // pair arrives as a single observable value.
            ItemCollectedObservable  = Observable.FromEvent<Action<ItemCollectSession, int>, (ItemCollectSession session, int dataIndex)>(h => (a, b) => h((a, b)), h => OnItemCollected += h, h => OnItemCollected -= h);
            SessionEndedObservable   = Observable.FromEvent<Action<ItemCollectSession>, ItemCollectSession>(h => h, h => OnSessionEnded += h, h => OnSessionEnded -= h);
            SessionStartedObservable = Observable.FromEvent<Action<ItemCollectSession>, ItemCollectSession>(h => h, h => OnSessionStarted += h, h => OnSessionStarted -= h);
        }

        /// <summary>
        /// Empties the static list and session dictionary before the first scene loads, then
        /// registers a handler that empties them again on scene unloads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            ItemCollectors.Clear();
            SharedSessions.Clear();

            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += scene =>
            {
                // Unloading the DontDestroyOnLoad scene is also ignored, so persistent collectors
                // keep their entries.
                if (scene.isSubScene || scene.name == "DontDestroyOnLoad")
                {
                    // SubScene가 언로드될 때는 ItemCollectors를 삭제하지 않음
                    return;
                }

                ItemCollectors.Clear();
                SharedSessions.Clear();
                OnItemCollectorAdded   = null;
                OnItemCollectorRemoved = null;
            };
        }

        private void Awake()
        {
        }

        private void OnEnable()
        {
            ItemCollectors.Add(this);
            // The list is re-sorted on every add so it stays in weight order.
            ItemCollectors.Sort((collector1, collector2) => collector1.weight.CompareTo(collector2.weight));

            // Subscribers are notified before the detector check, so a collector that then
            // disables itself for a missing detector has already been announced.
            OnItemCollectorAdded?.Invoke(this);

            if (circleDetector == null)
            {
                Debug.LogError($"CircleDetector not assigned on {gameObject.name}", this);
                enabled = false;
                return;
            }

            circleDetector.OnDetectItem.AddListener(OnItemDetected);

            // A collector with no sharedId, or whose id has no stored session, keeps the Session
            // it already had.
            if (!HasSharedId || !SharedSessions.TryGetValue(sharedId, out ItemCollectSession sharedSession))
            {
                return;
            }

            Session = sharedSession;

            if (!Session.IsAvailable)
            {
                return;
            }

            // Adopting an available shared session points this detector at that session's needed
            // ids and turns detection back on.
            circleDetector.Id.Value = Session.NeededItems.Select(x => x.Id).ToArray();
            circleDetector.IsDetectable.Value = true;
        }

        private void OnDisable()
        {
            circleDetector.OnDetectItem.RemoveListener(OnItemDetected);

            ItemCollectors.Remove(this);

            OnItemCollectorRemoved?.Invoke(this);

            // Only shared collectors with a still-available session write it back, so the next
            // collector enabled with the same id picks it up.
            if (!HasSharedId)
            {
                return;
            }

            if (!Session.IsAvailable)
            {
                return;
            }

            SharedSessions[sharedId] = Session;
        }

        /// <summary>
        /// A pure client asks the server for its session, while a host already holds it.
        /// OnSessionStarted fires now if Session is already available, and TargetResponseSync fires
        /// it again for the server's session.
        /// </summary>
        public override void OnStartClient()
        {
            if (!NetworkServer.active)
            {
                CmdRequestSync();
            }

            if (Session.IsAvailable)
            {
                OnSessionStarted?.Invoke(Session);
            }
        }

        /// <summary>
        /// requiresAuthority = false lets any client send this; Mirror fills sender with the
        /// calling connection, so the reply goes only to that client.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdRequestSync(NetworkConnectionToClient sender = null)
        {
            TargetResponseSync(sender, Session);
        }

        [TargetRpc]
        void TargetResponseSync(NetworkConnectionToClient _, ItemCollectSession session)
        {
            // The server's session replaces the local one even when it is unavailable, so the
            // client drops any stale session.
            Session = session;

            if (!session.IsAvailable)
            {
                return;
            }

            OnSessionStarted?.Invoke(session);
        }

        /// <summary>
        /// Only the server decides collection; clients ignore detector callbacks and learn results
        /// through the RPCs.
        /// </summary>
        private void OnItemDetected(Item item)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            TryCollectItem(item);
        }

        /// <summary>
        /// Checks run in this order so an ungrounded or already-removing item is never destroyed;
        /// an item that passes them is destroyed only once the session accepts it.
        /// </summary>
        protected virtual void TryCollectItem(Item item)
        {
            if (!Session.IsAvailable)
            {
                return;
            }

            if (!item.IsGrounded)
            {
                return;
            }

            if (item.IsWillRemove)
            {
                return;
            }

            if (!Session.TryCollectItem(item))
            {
                return;
            }

            if (isDestroyItem)
            {
                item.RemoveImmediately();
            }

            // OnItemCollect fires only on the server, after the item has been removed when
            // isDestroyItem is set.
            OnItemCollect?.Invoke(item);

            // Clients hear about a collected item only when it is destroyed.
            if (isDestroyItem)
            {
                RpcOnCollectItemCollected(Session, item.Data.Id);
            }

            if (!Session.IsCollectedAllItems)
            {
                return;
            }

            // With isDestroyItem false, a finished session keeps running and stays available until
            // EndSession or CancelSession is called elsewhere.
            if (!isDestroyItem)
            {
                return;
            }

            EndSession();
        }

        [ClientRpc]
        protected void RpcOnCollectItemCollected(ItemCollectSession session, string dataId)
        {
            // FindIndex maps the data id to its slot in NeededItems. With needed ids [A, B],
            // dataId B gives 1, and an id not in the list gives -1.
            OnItemCollected?.Invoke(session, Array.FindIndex(session.NeededItems, x => x.Id == dataId));
        }

        [Server]
        public void EndSession()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ItemDetector.ItemCollector::EndSession()' called when server was not active");
                return;
            }

            // An empty Id means no session is in place, so no end event is sent.
            if (Session.Id == Ulid.Empty)
            {
                return;
            }

            // The end RPC is sent before CancelSession clears Session, so clients receive the
            // finished session with its final counts.
            RpcOnCollectSessionEnded(Session);

            CancelSession();

            if (HasSharedId && SharedSessions.ContainsKey(sharedId))
            {
                SharedSessions.Remove(sharedId);
            }
        }

        [Server]
        public void CancelSession()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ItemDetector.ItemCollector::CancelSession()' called when server was not active");
                return;
            }

            // Cancelling only clears server state and stops detection. Unlike EndSession it sends
            // no RPC, so clients keep their copy of the session.
            if (!Session.IsAvailable)
            {
                return;
            }

            Session = ItemCollectSession.Empty;

            if (HasSharedId)
            {
                SharedSessions.Remove(sharedId);
            }

            circleDetector.IsDetectable.Value = false;
        }

        [ClientRpc]
        private void RpcOnCollectSessionEnded(ItemCollectSession session)
        {
            OnSessionEnded?.Invoke(session);

            // Clients clear their session only when the ended one matches by Id, so an end for an
            // older session cannot wipe a newer one.
            if (Session.Id != session.Id)
            {
                return;
            }

            Session = ItemCollectSession.Empty;
        }

        [Server]
        public void StartSession(ItemStack[] neededItems)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ItemDetector.ItemCollector::StartSession(ItemStack[])' called when server was not active");
                return;
            }

            if (neededItems == null || neededItems.Length == 0)
            {
                Debug.LogWarning($"StartSession called with null or empty neededItems array", this);
                return;
            }

            // CollectedItems mirrors NeededItems slot by slot with the same ids and no amounts
            // set, so the index found by id means the same slot in both arrays.
            ItemStack[] collectedItems = new ItemStack[neededItems.Length];

            for (int i = 0; i < neededItems.Length; i++)
            {
                collectedItems[i] = new ItemStack { Id = neededItems[i].Id };
            }

            // A fresh Ulid per session is what RpcOnCollectSessionEnded compares to tell sessions
            // apart.
            ItemCollectSession session = new ItemCollectSession { Id = Ulid.NewUlid(), NeededItems = neededItems, CollectedItems = collectedItems };

            circleDetector.Id.Value           = session.NeededItems.Select(x => x.Id).ToArray();
            circleDetector.IsDetectable.Value = true;

            if (HasSharedId)
            {
                // A new shared session replaces any session already stored under the same id.
                SharedSessions[sharedId] = session;
            }

            Session = session;
            RpcStartSession(session);
        }

        [ClientRpc]
        private void RpcStartSession(ItemCollectSession session)
        {
            // The host already set Session in StartSession, so only pure clients take the RPC's
            // copy; OnSessionStarted then fires on every client, host included.
            if (!isServer)
            {
                Session = session;
            }

            OnSessionStarted?.Invoke(Session);
        }
    }
}
