/*
 * Drives one segment of a snake boss's body as a chain of pooled segments, each following the
 * segment ahead of it (BeforeTail), with the front segment having none. The boss calls
 * UpdateTailPosition per segment with a distance change and gets back how far the chain is
 * overstretched, while each segment keeps a virtual height drawn through a child height transform.
 * SetInfo with the boss must run before the segment-linking SetInfo, which returns early without a
 * boss. SetInfo hooks damage and lasting-effect preprocessors and OnDespawned unhooks them, so
 * pooled reuse needs both. Damage into segments is neutralised except during groggy windows, which
 * swap in a boss-gated damage modifier.
 */
using Interactable;
using LastingEffects;
using Mirror;
using R3;
using UnityEngine;

public class SnakeTailController : LivingEntityComponent, IPoolable, IPoolSpawn, IPoolDespawn
{
    private static readonly int BongHash = Animator.StringToHash("Bong");
    private static readonly int HitGroggyHash = Animator.StringToHash("HitGroggy");
    public SnakeTailController BeforeTail;
    public int PlayerIndex;
    [SerializeField] private Transform _myHeightTransform;
    private Animator _animator;
    [SerializeField] private Collider2D _collider2D;
    public Collider2D Collider2D => _collider2D;

    public FollowType TailFollowType;

    private Flipper _flipper;

    [SerializeField]
    private float _pastDistance = 0.5f;
    [SerializeField]
    private float _pastForce = 1f;
    [SerializeField]
    private float _minDistance = 1f;
    [SerializeField]
    private float _gravity = 9f;
    
    /// <summary>
    /// Height at or below 0.05 counts as grounded; the same threshold decides gravity in the
    /// non-curse branch of UpdateTailPosition.
    /// </summary>
    public bool IsGrounded => _currentVirtualHeight <= 0.05f;
    private bool _previousGroundedState = true;
    private Collider2D RootCollider => CurrentEntity?.RootCollider;
    private SnakeTailFaceControl _faceControl;
    public SnakeTailFaceControl FaceControl => _faceControl;
    private MonsterItemHolder _itemHolder;
    public MonsterItemHolder ItemHolder => _itemHolder;
    private MonsterDamageFeedback _damageFeedback;
    public MonsterDamageFeedback DamageFeedback => _damageFeedback;

    private Tombstone _tombstone;

    public Tombstone Tombstone
    {
        get => _tombstone;
        // Assigning a tombstone also makes the item holder pick up its item, which is dropped
        // again on server death.
        set
        {
            _tombstone = value;
            if (value == null) return;
            ItemHolder.PickUpItem(value.TombStoneItem);
        }
    }

    private float _myHeightOffset;
    private float _targetVirtualHeight;
    private float _currentVirtualHeight;
    private float _currentDistance;
    
    private SnakeBoss _snakeBoss;

    private Vector3 _targetPosition;
    private Vector3 _currentPosition;

    public SpriteRenderer[] SpriteRenderers;

    [ClientRpc]
    public void SetSnakeBoss(SnakeBoss snakeBoss)
    {
        _snakeBoss = snakeBoss;
    }
    
    public void SetInfo(SnakeBoss snakeBoss)
    {
        SetSnakeBoss(snakeBoss);
        // These registrations are undone in OnDespawned, so each spawn must call this once to keep
        // them balanced.
        CurrentEntity.OnLivingEntityInitialized += OnLivingEntityInitialized;
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(TakeDamageProcessor, true);
        CurrentEntity.LastingEffectHolder.LastingEffectPreProcessor.AddPreProcessor(ProcessLastingEffect, true);
    }

    private void OnLivingEntityInitialized()
    {
        CurrentEntity.Stat.KnockBackResistance.AddStatModifier(new StatModifierFix(this, 1f, StatOrderType.Base));
    }

    public float GetCurrentVirtualHeight() => _currentVirtualHeight;
    public float GetCurrentDistance() => _currentDistance;

    protected override void Awake()
    {
        base.Awake();
        _itemHolder = GetComponent<MonsterItemHolder>();
        _faceControl = GetComponent<SnakeTailFaceControl>();
        _damageFeedback = GetComponent<MonsterDamageFeedback>();
        _flipper = GetComponentInChildren<Flipper>();
        if (_myHeightTransform != null)
        {
            // Offset is the height transform's vertical distance from the root at rest, re-added
            // whenever the visual height is placed.
            _myHeightOffset = _myHeightTransform.position.y - transform.position.y;
            _currentVirtualHeight = 0f;
        }
        
        CurrentEntity.OnServerDeadEvent += OnServerDeadEvent;
        CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;
    }

    private void ProcessLastingEffect(LastingEffect effect)
    {
        // Only following segments block lasting effects; the front segment, with no BeforeTail,
        // still receives them.
        if (BeforeTail == null) return;
        effect.IsProcessable = false;
    }

    private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        if (item.Data.Id == "Item_SnakeRock")
        {
            item.GetComponent<BreakHandle>().OnBreak(new AttackEvent(attackEvent.attacker, 1));
            _snakeBoss?.GoGoGroggy();
            _snakeBoss?.RpcGroggyEffect(item.itemSpriteTransform.position);
        }
    }

    private void OnServerDeadEvent(AttackEvent attackEvent)
    {
        if (this.ItemHolder != null)
        {
            this.ItemHolder.Drop();
        }
        this.Tombstone?.ReSpawn();
    }
    
    public void OnSpawned()
    {
        _myHeightTransform.localPosition = new Vector3(0f, transform.position.z + _myHeightOffset, 0f);
        _currentPosition = transform.position;
    }

    public void OnDespawned()
    {
        BeforeTail = null;
        _currentDistance = 0;
        _currentVirtualHeight = 0f;
        _targetVirtualHeight = 0f;
        _previousGroundedState = true;
        CurrentEntity.OnLivingEntityInitialized -= OnLivingEntityInitialized;
        CurrentEntity.TakeDamagePreProcessor.RemovePreProcessor(TakeDamageProcessor);
        CurrentEntity.LastingEffectHolder.LastingEffectPreProcessor.RemovePreProcessor(ProcessLastingEffect);
    }

    /// <summary>
    /// An event arriving already unprocessable is flipped back to processable and otherwise left
    /// alone; any other event is turned into a silent no-op with zero strength and knockback.
    /// </summary>
    private void TakeDamageProcessor(AttackEvent attackEvent)
    {
        if (!attackEvent.isProcessable)
        {
            attackEvent.isProcessable = true;
            return;
        }
            
        attackEvent.ignoreEffect = true;
        attackEvent.ignoreText = true;
        attackEvent.isProcessable = false;
        attackEvent.strength = 0;
        attackEvent.knockBackTime = 0;
    }

    private void Update()
    {
        // The front segment measures its height from where the height transform actually sits,
        // which followers then read as their target.
        if (BeforeTail == null)
        {
            _currentVirtualHeight = (_myHeightTransform.position.y - _myHeightOffset) - transform.position.y;
            return;
        }
    }

    public float UpdateTailPosition(float amountOfChange)
    {
        // Root collider is shown only while grounded, and this toggle runs before the early
        // return, so the front segment toggles too.
        if (_previousGroundedState != IsGrounded)
        {
            _previousGroundedState = IsGrounded;
            RootCollider?.gameObject.SetActive(IsGrounded);
        }
        if (BeforeTail == null || _myHeightTransform == null || _snakeBoss == null || CurrentEntity.IsDead) return 0;
        _targetVirtualHeight = BeforeTail._currentVirtualHeight;
        var heightDifference = _targetVirtualHeight - _currentVirtualHeight;
        
        _currentDistance += amountOfChange;
         
        // Distance and height gap form one vector whose length is capped at the boss's
        // FollowDistance. Example: FollowDistance 1, distance 0.8 plus change 0.6 gives 1.4 with
        // no height gap, so pulling is 0.4 and distance is clamped to 1.
        var current = new Vector2(_currentDistance, heightDifference);
        var pulling = current.magnitude - _snakeBoss.FollowDistance;
        current = Vector2.ClampMagnitude(current, _snakeBoss.FollowDistance);

        // Height is rebuilt from the clamped vector, so a large height gap eats into the allowed
        // horizontal distance.
        _currentVirtualHeight = _targetVirtualHeight - current.y;
        _currentDistance = current.x;

        // During the curse skill the segment may bunch up to 0.1, is drawn forward while lower
        // than the segment ahead, and always falls.
        if (_snakeBoss.UsingSkill is SnakeCurseSkill)
        {
            _currentDistance = Mathf.Max(_currentDistance, 0.1f);
            if (_currentDistance > 0 && _currentVirtualHeight < _targetVirtualHeight)
            {
                pulling += Time.deltaTime * 6;
                _currentDistance -= Time.deltaTime * 6;
            }
            _currentVirtualHeight -= Time.deltaTime * _gravity;
        }
        else
        {
            // Otherwise spacing never drops below _minDistance and the segment falls only once the
            // segment ahead is near the ground.
            _currentDistance = Mathf.Max(_currentDistance, _minDistance);
            if (_targetVirtualHeight <= 0.05f)
            {
                _currentVirtualHeight -= Time.deltaTime * _gravity;
            }
        }
        
        // Falling never goes below the ground level of zero.
        _currentVirtualHeight = Mathf.Max(_currentVirtualHeight, 0f);
        
        _targetPosition = _snakeBoss.GetTargetPositionForPlayer(_currentDistance);
        float smoothFactor = 0.2f;
        // Moves a fifth of the way toward the boss-supplied path point on each call, smoothing
        // jumps in the target.
        _currentPosition = Vector3.Lerp(transform.position, _targetPosition, smoothFactor);

        transform.position = _currentPosition;
        var direction = BeforeTail.transform.position - transform.position;
        // Facing is set toward the segment ahead.
        _flipper.IsWatchingLeft = direction.x < 0;
        _myHeightTransform.localPosition = new Vector3(0f, _currentVirtualHeight + _myHeightOffset, 0f);
        // Only the overstretch beyond FollowDistance is reported, never a negative value.
        return pulling > 0 ? pulling : 0;
    }

    [ClientRpc]
    public void SetInfo(SnakeTailController beforeTail)
    {
        if (beforeTail == null || _snakeBoss == null)
        {
            return;
        }
        // Copies the leading segment's parent, distance and height so a new segment starts where
        // its leader is instead of snapping in.
        _snakeBoss.CheckAndAdd(this);
        BeforeTail = beforeTail;
        transform.SetParent(beforeTail.transform.parent);

        _currentDistance = beforeTail.GetCurrentDistance();
        _currentVirtualHeight = beforeTail.GetCurrentVirtualHeight();
        _myHeightTransform.localPosition = new Vector3(0f, _currentVirtualHeight + _myHeightOffset, 0f);
    }

    [ClientRpc]
    public void Bong()
    {
        // Animator is fetched lazily and cached; with none found the trigger is skipped.
        if (_animator == null)
        {
            _animator = GetComponentInChildren<Animator>();
        }
        if (_animator == null) return;
        _animator.SetTrigger(BongHash);
    }

    [ClientRpc]
    public void HitGroggy()
    {
        if (_animator == null)
        {
            _animator = GetComponentInChildren<Animator>();
        }
        if (_animator == null) return;
        _animator.SetTrigger(HitGroggyHash);
    }

    public void DetectBodyAnimation()
    {
        Bong();
    }

    public void OnGroggy()
    {
        CurrentEntity.RealDamageModifier = OnGroggyDamageModifier;
    }

    /// <summary>
    /// While groggy, damage passes through unless the boss reports CanDamage false; with no boss
    /// set the comparison is false and damage passes.
    /// </summary>
    protected virtual float OnGroggyDamageModifier(AttackEvent attackEvent, float realDamage)
    {
        if (_snakeBoss?.CanDamage == false) return 0f;
        return realDamage;
    }

    public void OnGroggyEnd()
    {
        // Clearing the modifier ends the groggy damage rule set by OnGroggy.
        CurrentEntity.RealDamageModifier = null;
    }

    public enum FollowType
    {
        Snake,
        Physics,
    }
}
