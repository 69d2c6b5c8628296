/*
 * Gives an item a pickup deadline: on the host a time-attack countdown starts, and if it runs out
 * before pickup an invisible chain entity is spawned whose vine, once pulled in, makes Daddy's
 * holder pick the item up. The first server-side pickup stops the timer, detaches from the vine
 * and invokes onPickupEvent; OnDestroy undoes the timer and both subscriptions.
 */
using CyvaVan.Data;
using UnityEngine;
using UnityEngine.Events;
using Mirror;

[RequireComponent(typeof(Item))]
public class TimedItemEvent : NetworkBehaviour
{
    [SerializeField] private float timeLimit = 10f;
    public UnityEvent onPickupEvent = new();

    private Item _currentItem;
    [SerializeField]
    private Transform vineTransform;
    [SerializeField] 
    private Transform vineStartTransform;
    private bool _isTimerActive = false;
    private Vine _currentVine;
    private bool _isPickedUp = false;

    public override void OnStartClient()
    {
        base.OnStartClient();
        _isPickedUp = false;

        if (isServer)
        {
            StartTimer();
        }

        _currentItem = GetComponent<Item>();
        _currentItem.OnPickupEvent += OnPickup;
    }

    private void StartTimer()
    {
        // Guard so a repeated start does not launch a second countdown.
        if (_isTimerActive) return;

        _isTimerActive = true;

        NetworkSingleton<TimeAttackUI>.Instance.TimeAttackStart(timeLimit, OnTimerExpired);
    }

    private void OnTimerExpired()
    {
        // Expiry after a pickup is ignored, so no vine spawns for an item already taken.
        if (_isPickedUp) return;

        SpawnVine();
    }

    private void SpawnVine()
    {
        if (vineTransform == null || vineStartTransform == null ) return;

        var entity = Database.Search<Data.Entity>("Entity_InvisibleChain_169").Spawn(vineTransform.position);
        _currentVine = entity.GetComponentInChildren<Vine>();

        if (_currentVine != null)
        {
            _currentVine.SetStartPos(vineStartTransform.position);
            _currentVine.OnVinePullCompleted += ForcePickup;
        }
    }

    private void ForcePickup()
    {
        if (!isServer) return;

        _currentItem.PickUp(PlayerManager.Daddy.ItemHolder);
    }

    private void OnPickup(object sender, ItemEventArgs e)
    {
        if (!isServer) return;
        // _isPickedUp makes the cleanup and onPickupEvent run once even if pickup is reported
        // again.
        if (_isPickedUp) return;

        _isPickedUp = true;

        if (_isTimerActive)
        {
            NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack();
            _isTimerActive = false;
        }

        if (_currentVine != null)
        {
            _currentVine.OnVinePullCompleted -= ForcePickup;
        }

        if (!isServer) return;

        onPickupEvent?.Invoke();
    }

    private void OnDestroy()
    {
        // IsExist is checked because the time-attack singleton may already be gone during
        // teardown.
        if (_isTimerActive && NetworkSingleton<TimeAttackUI>.IsExist)
        {
            NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack();
        }
        
        if (_currentVine != null)
        {
            _currentVine.OnVinePullCompleted -= ForcePickup;
        }
        
        if(_currentItem != null)
            _currentItem.OnPickupEvent -= OnPickup;
    }
}
