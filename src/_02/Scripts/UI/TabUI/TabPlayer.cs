/*
 * Shows one player in the tab list: icon, name, level, ping and a row of permanent trait slots.
 * Setting the Player property tears down the previous binding and then binds the new player. Event
 * handlers are removed in UnbindPlayer, and the ping subscriptions are ended through the
 * disposable bag. Slots are pooled TabTraitElements kept in two groups: occupied ones keyed by
 * trait and empty ones on a stack. The slot count follows the player's maximum trait count, and
 * UpdateTraitUIs places occupied slots before empty ones.
 */
using R3;
using System.Collections.Generic;
using Traits;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;
using TraitGroupType = Traits.TraitType;

namespace _02.Scripts.UI.TabUI
{
    public class TabPlayer: MonoBehaviour
    {
        [SerializeField] private Image playerIcon;
        [SerializeField] private TMPro.TMP_Text playerName;
        [SerializeField] private TMPro.TMP_Text playerLevel;
        [SerializeField] private TMPro.TMP_Text playerPing;
        /// <summary>
        /// Assigning a player here drives OnPlayerChanged; null only clears the row's bindings.
        /// </summary>
        public ReactiveProperty<global::Player> Player { get; } = new();
        [SerializeField] private TabTraitElement traitUIPrefab;
        [SerializeField] private TraitTagContainer traitTagContainerPrefab;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Image backgroundImage2;
        [SerializeField] private Color currentColor;
        [SerializeField] private Color currentColor2;

        /// <summary>
        /// Occupied slots keyed by trait; each trait maps to one slot.
        /// </summary>
        private readonly Dictionary<Trait, TabTraitElement> _traitUIs = new();
        /// <summary>
        /// Slots showing no trait, which are reused before a new one is taken from the pool.
        /// </summary>
        private readonly Stack<TabTraitElement> _emptyTraitUIs = new();
        private DisposableBag _disposableBag;
        private global::Player _boundPlayer;

        private void Awake()
        {
            Player.Subscribe(OnPlayerChanged).AddTo(this);
        }
        
        private void OnPlayerChanged(global::Player player)
        {
            // Disposing the old bag ends the previous player's ping subscriptions, and a new bag
            // collects the new player's.
            _disposableBag.Dispose();
            _disposableBag.Clear();
            _disposableBag = new DisposableBag();

            // Handlers are detached from the previous player before the field is overwritten;
            // otherwise that player's events would keep updating this row.
            UnbindPlayer();
            _boundPlayer = player;
            if (player == null)
                return;
            
            playerIcon.sprite = player.PlayerObjectController.PlayerFaceSprite;
            playerName.text = player.PlayerObjectController.Username;

            player.PlayerLevel.OnLevelUp += OnLevelUp;
            OnLevelUp(player.PlayerLevel.Level);
            
            player.TraitHolder.TraitGroups[(int)TraitGroupType.Permanent].OnTraitAdded += OnTraitAdded;
            player.TraitHolder.TraitGroups[(int)TraitGroupType.Permanent].OnTraitRemoved += OnTraitRemoved;
            player.TraitHolder.OnMaxTraitCountChanged += OnMaxTraitCountChanged;

            // Only the local player's row gets the highlight colors.
            if (player.isLocalPlayer)
            {
                backgroundImage.color = currentColor;
                backgroundImage2.color = currentColor2;
            }

            // Slots from the previous player go back to the pool first. Empty slots are then made
            // up to the maximum, and each current trait fills one: with a maximum of 3 and 2
            // traits, 3 empty slots are made and 2 are filled, leaving 1 empty.
            ClearTraitUIs();
            OnMaxTraitCountChanged(player.TraitHolder.MaxTraitCount);
            foreach (var trait in player.TraitHolder.TraitGroups[(int)TraitGroupType.Permanent].Traits)
                OnTraitAdded(trait);

            _disposableBag.Add(player.PlayerObjectController.Ping.SubscribeToText(playerPing,(ping) =>
            {
                // A ping of zero or less shows as blank text.
                return ping <= 0 ? "" : $"{ping}ms";
            }));
            
            _disposableBag.Add(player.PlayerObjectController.Ping.Subscribe(ping =>
            {
                var green = new Color(0.2f, 1.0f, 0.2f);
                var red = new Color(1.0f, 0.2f, 0.2f);
                
                // The color runs from green at 0 ms to red at 1000 ms and above. At 250 ms the
                // factor is 0.75, three quarters of the way from red to green. A negative ping
                // clamps to green.
                playerPing.color = Color.Lerp(red, green, Mathf.Clamp01(1 - (ping / 1000f)));    
            }));
        }
        
        private void OnMaxTraitCountChanged(int count)
        {
            // Example: 2 occupied slots plus 1 empty make 3. Raising the maximum to 5 adds 2 empty
            // slots. Lowering it to 1 runs two passes, releases the one empty slot and finds no
            // more, so the occupied slots stay and 2 slots remain.
            var currentSlotCount = _traitUIs.Count + _emptyTraitUIs.Count;
            if (currentSlotCount < count)
            {
                for (int i = 0; i < count - currentSlotCount; i++)
                {
                    var traitUI = PoolManager.Get(traitUIPrefab, traitUIPrefab.transform.parent);
                    // A slot taken from the pool may still hold an earlier trait, so it is cleared
                    // before use.
                    traitUI.Trait.Value = null;
                    traitUI.gameObject.SetActive(true);
                    _emptyTraitUIs.Push(traitUI);
                }
            }
            else if (currentSlotCount > count)
            {
                for (int i = 0; i < currentSlotCount - count; i++)
                {
                    if (_emptyTraitUIs.Count > 0)
                    {
                        var emptyTraitUI = _emptyTraitUIs.Pop();
                        PoolManager.Release(emptyTraitUI); 
                    }
                }
            }

            UpdateTraitUIs();
        }
        
        private void ClearTraitUIs()
        {
            foreach (var traitUI in _traitUIs.Values)
            {
                PoolManager.Release(traitUI);
            }
            _traitUIs.Clear();
            
            while (_emptyTraitUIs.Count > 0)
            {
                var emptyTraitUI = _emptyTraitUIs.Pop();
                // Only slots that are not already back in the pool are released.
                if (!PoolManager.IsPooled(emptyTraitUI))
                {
                    PoolManager.Release(emptyTraitUI);
                }
            }
        }
        
        private void OnTraitAdded(Trait trait)
        {
            // A trait that already has a slot is ignored, so it does not get a second one.
            if (_traitUIs.ContainsKey(trait))
                return;

            // 할당되어 있지 않은 TraitUI 가져오기
            var traitUI = _emptyTraitUIs.Count > 0 ? _emptyTraitUIs.Pop() : PoolManager.Get(traitUIPrefab, traitUIPrefab.transform.parent);
            
            
            // When the stack is empty the slot comes from the pool, so the maximum trait count
            // does not cap the number of occupied slots.
            traitUI.Trait.Value = trait;
            traitUI.gameObject.SetActive(true);
            _traitUIs.Add(trait, traitUI);
            
            UpdateTraitUIs();
        }
        
        private void OnTraitRemoved(Trait trait)
        {
            if (!_traitUIs.TryGetValue(trait, out var traitUI))
                return;
            
            // The slot is kept as an empty one rather than released, so the total slot count stays
            // the same.
            traitUI.Trait.Value = null;
            _emptyTraitUIs.Push(traitUI);
            _traitUIs.Remove(trait);
            
            UpdateTraitUIs();
        }
        
        private void UpdateTraitUIs()
        {
            // Occupied slots take the first sibling indices in the dictionary's enumeration order,
            // and each empty slot is then moved to the end.
            var traitUIs = _traitUIs.Select(pair => pair.Value).Where(element => element.Trait.Value != null).ToList();
            for (int i = 0; i < traitUIs.Count; i++)
            {
                traitUIs[i].transform.SetSiblingIndex(i);
            }

            foreach (var emptyTraitUI in _emptyTraitUIs)
            {
                emptyTraitUI.transform.SetAsLastSibling();
            }

            // The tag container reference is hidden each time the slots are rearranged.
            if (traitTagContainerPrefab != null)
                traitTagContainerPrefab.gameObject.SetActive(false);
        }
        
        private void UnbindPlayer()
        {
            if (_boundPlayer == null)
                return;

            // Removes each handler added in OnPlayerChanged; the ping subscriptions live in the
            // bag instead.
            _boundPlayer.PlayerLevel.OnLevelUp -= OnLevelUp;
            _boundPlayer.TraitHolder.TraitGroups[(int)TraitGroupType.Permanent].OnTraitAdded -= OnTraitAdded;
            _boundPlayer.TraitHolder.TraitGroups[(int)TraitGroupType.Permanent].OnTraitRemoved -= OnTraitRemoved;
            _boundPlayer.TraitHolder.OnMaxTraitCountChanged -= OnMaxTraitCountChanged;
            _boundPlayer = null;
        }

        private void OnLevelUp(int level)
        {
            playerLevel.text = $"Lv. {level}";
        }
        
        /// <summary>
        /// Only the current player's handlers are left to detach here; earlier players' were
        /// detached when the player changed.
        /// </summary>
        private void OnDestroy()
        {
            UnbindPlayer();

            // Ends the ping subscriptions and returns the slots to the pool.
            _disposableBag.Dispose();
            ClearTraitUIs();
        }
    }
}
