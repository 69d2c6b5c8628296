/*
 * Keeps a bit-flag PlayerKeyState that describes what the local player is doing, and shows or
 * hides each configured key button whose flag is present. Once the local player is initialized,
 * handlers for holding, freezing, eating, throw charging and item hover each update their flags
 * and call UpdateUI. UpdateUI walks the serialized list and toggles the buttons. A copy under a
 * non-local player never subscribes, so its state only changes in the inspector. ShowUI works as a
 * master switch that hides every button while false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 플레이어의 키 상태 변경에 따른 알맞은 버튼 블록을 띄워주는 컴포넌트
/// </summary>
public class PlayerKeyStateMachine : MonoBehaviour
{
    private Player _player;
    private string _hoveredItemInteraction;

    /// <summary>
    /// The setter calls UpdateUI at once, so toggling it takes effect without waiting for a state
    /// event.
    /// </summary>
    public bool ShowUI { get => _showUI;
        set
        {
            _showUI = value;
            UpdateUI();
        }
    }
    private bool _showUI = true;
    
    /// <summary>
    /// One row per button: it is shown while the current state has State (as HasFlagNonAlloc checks
    /// it), ShowUI is true and IsUsing is true.
    /// </summary>
    [Serializable]
    public class PlayerKeyStateData
    {
        public KeyButtonUI KeyButtonUI;
        public PlayerKeyState State;
        public bool IsUsing = true;
    }
    
    [SerializeField]
    private PlayerKeyState _playerKeyState;
    
    [SerializeField] 
    private List<PlayerKeyStateData> _playerKeyStateDataList = new();
    
    private void Awake()
    {
        // This runs before _player is known, so the buttons match the serialized state from the
        // start. The static subscription must be removed in OnDestroy.
        UpdateUI();
        _player = GetComponentInParent<Player>();
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
    }

    private void OnLocalPlayerInitialized()
    {
        // Every instance receives the static event; only the one under the local player goes on.
        if (_player != LocalPlayer.Player)
            return;

        // Sets a baseline of not holding, not charging and not frozen. Flags not listed here, such
        // as NotEat or ItemNotHovered, stay cleared until their handler first runs.
        _playerKeyState = PlayerKeyState.UnHold | PlayerKeyState.NotCharging | PlayerKeyState.IsNotFreeze;
        _player.ItemHolder.OnHoldItemChangedEvent += OnHoldItemChanged;
        _player.OnFreezeChanged += OnFreezeChanged;
        _player.Attack.playerAnimation.OnEatEvent += EatState;
        
        GetComponentInParent<PlayerThrow>().OnThrowEvent += OnStartThrow;
        GetComponentInParent<PlayerItemHolderController>().IsHoveredItem += IsHoveredItem;
        
        UpdateUI();
    }

    private void EatState(bool isEating)
    {
        // Each handler keeps a paired positive and negative flag opposite, so a row can target
        // either presence (Eat) or absence (NotEat).
        if (isEating)
        {
            _playerKeyState |= PlayerKeyState.Eat;
            _playerKeyState &= ~PlayerKeyState.NotEat;
        }
        else
        {
            _playerKeyState &= ~PlayerKeyState.Eat;
            _playerKeyState |= PlayerKeyState.NotEat;
        }
        
        UpdateUI();
    }

    private void OnFreezeChanged(bool isFreeze)
    {
        if (isFreeze)
        {
            // Freeze has only the negative flag: freezing clears IsNotFreeze, which hides rows
            // that require it.
            _playerKeyState &= ~PlayerKeyState.IsNotFreeze;
        }
        else
        {
            _playerKeyState |= PlayerKeyState.IsNotFreeze;
        }
        
        UpdateUI();
    }
    private void IsHoveredItem(Item item)
    {
        if (item != null)
        {
            // The localized text is cached for InteractionKeyButtonUI rows and is not cleared when
            // hover ends.
            _hoveredItemInteraction = LanguageManager.Text(item.Data.Interaction.InteractionId);
            _playerKeyState |= PlayerKeyState.ItemHovered;
            _playerKeyState &= ~PlayerKeyState.ItemNotHovered;
        }
        else
        {
            _playerKeyState &= ~PlayerKeyState.ItemHovered;
            _playerKeyState |= PlayerKeyState.ItemNotHovered;
        }
        UpdateUI();
    }

    private void OnStartThrow(bool isCharging)
    {
        if (isCharging)
        {
            _playerKeyState |= PlayerKeyState.Charging;
            _playerKeyState &= ~PlayerKeyState.NotCharging;
        }
        else
        {
            _playerKeyState &= ~PlayerKeyState.Charging;
            _playerKeyState |= PlayerKeyState.NotCharging;
        }
        UpdateUI();
    }

    private void OnHoldItemChanged(object sender, HoldItemChangedEventArgs e)
    {
        if (e.Item != null)
        {
            _playerKeyState |= PlayerKeyState.Hold;
            _playerKeyState &= ~PlayerKeyState.UnHold;
            // ItemEatAble has no negative partner; it is recomputed for each newly held item.
            if (e.Item.IsEatable)
            {
                _playerKeyState |= PlayerKeyState.ItemEatAble;
            }
            else
            {
                _playerKeyState &= ~PlayerKeyState.ItemEatAble;
            }
        }
        else
        {
            //공격 실패에 대한 처리
            _playerKeyState &= ~PlayerKeyState.Charging;
            _playerKeyState |= PlayerKeyState.NotCharging;
            
            // Losing the item also clears ItemEatAble, so no eat prompt stays up without an item.
            _playerKeyState &= ~PlayerKeyState.Hold;
            _playerKeyState |= PlayerKeyState.UnHold;
           _playerKeyState &= ~PlayerKeyState.ItemEatAble;
        }
        UpdateUI();
    }

    public PlayerKeyState PlayerKeyState => _playerKeyState;

    /// <summary>
    /// Hover text is pushed before visibility is decided. Show and Hide are called only when IsShow
    /// differs. Example: with Hold|NotCharging|IsNotFreeze, a Hold row is shown and an UnHold row
    /// is hidden.
    /// </summary>
    private void UpdateUI()
    {
        foreach (var playerKeyStateData in _playerKeyStateDataList)
        {
            if(playerKeyStateData.KeyButtonUI is InteractionKeyButtonUI ik) 
                ik.SetHoveredItemInteraction(_hoveredItemInteraction);
            if ((_playerKeyState).HasFlagNonAlloc(playerKeyStateData.State) && _showUI &&
                playerKeyStateData.IsUsing)
            {
                if (!playerKeyStateData.KeyButtonUI.IsShow)
                {
                    playerKeyStateData.KeyButtonUI.Show();
                }
            }
            else
            {
                if(playerKeyStateData.KeyButtonUI.IsShow)
                    playerKeyStateData.KeyButtonUI.Hide();
            }
        }
    }
}
