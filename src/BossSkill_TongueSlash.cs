/*
 * Runs a boss attack in which a sine-shaped tongue sweeps through an arc from the boss, catching
 * loose items and the items of players it crosses, then carrying them until they leave the
 * tongue's point range and are eaten. Skill runs on the server: after the wind-up it tells clients
 * through RpcLiquid to run the same LiquidAsync loop, so each peer rebuilds the shape from its own
 * clock instead of receiving positions. Each frame UpdateTongueVisual rebuilds the local points
 * and shifts holder indices, UpdatePositions rotates and draws them and, on the server, finds new
 * catches, and HandleHolders moves or eats what is held. StopSkill clears the tongue on all peers.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_TongueSlash : BossSkillHolder
{
    private static readonly int TongueSlashTrigger = Animator.StringToHash("TongueSlash");

    // constants
    [SerializeField] private float _maxTongueLength = 5f;
    [SerializeField] private float _pointDistance = 0.1f;
    [SerializeField] private float _attackDuration = 0.5f;
    [SerializeField] private float _liquidAngle = 100f;

    [SerializeField] private AnimationCurve _lengthCurve;
    [SerializeField] private AnimationCurve _amplitudeCurve;
    [SerializeField] private AnimationCurve _scrollCurve;
    [SerializeField] private float _scrollDistance = 10f;
    [SerializeField] private float _sinFrequencyLength = 0.3f;
    [SerializeField] private AnimationCurve _sinApplyStrengthCurve;
    [SerializeField] private AnimationCurve _liquidAngleCurve;
    [SerializeField] private AnimationCurve _angleSmoothCurve;

    [SerializeField] private float _floorAngle = 45;

    /// <summary>
    /// Squashes tongue y to fake a tilted floor: with _floorAngle 45 this is about 0.707.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Line casts run between every fifth point, not every point.
    /// </summary>
    [SerializeField] private int _lineCastPositionSkipCount = 5;

    [SerializeField] private float _pickUpStartTime = 0.3f;
    [SerializeField] private float _attackWaitTime = 0.3f;

    // data
    private float _currentProgress;
    /// <summary>
    /// Local tongue points laid along +x before rotation; UpdateTongueVisual leaves either zero or
    /// at least two points here.
    /// </summary>
    private List<Vector3> _currentPositions = new();

    /// <summary>
    /// Angle where the sweep begins; set at the start of each LiquidAsync run.
    /// </summary>
    private float _liquidStartAngle;

    /// <summary>
    /// Items already caught in this cast, so each item is attached at most once per cast.
    /// </summary>
    private List<Item> _liquidizedItems = new();

    private List<HolderInfo> _holderInfos = new();

    /// <summary>
    /// Null when the boss is not an EaterBoss, and then drawing, catching and eating all do
    /// nothing.
    /// </summary>
    private EaterBoss _eaterBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _eaterBoss = bossBase as EaterBoss;
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        _liquidizedItems.Clear();
        BossWatch.SetWatchDir(Direction);

        BossAnimator.SetTrigger(TongueSlashTrigger);
        RpcPlayAhhSound();
        // Cancelling during this wait ends Skill before the tongue is sent out.
        await UniTask.WaitForSeconds(_attackWaitTime, cancellationToken: cancellationToken);
        // Clients animate the tongue themselves; the host skips the RPC so it does not run the
        // loop twice.
        RpcLiquid(Direction);
        RpcPlayTongueSound();
        await LiquidAsync(Direction);
        // Holders are forgotten without being dropped here; RpcClearTongue hides the tongue
        // everywhere.
        StopSkill();
    }

    [ClientRpc]
    private void RpcPlayAhhSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Eater_Ahh,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 15,
            MaxDistance = 30
        });
    }

    [ClientRpc]
    private void RpcPlayTongueSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Eater_Tounge,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 15,
            MaxDistance = 30
        });
    }

    [ClientRpc]
    private void RpcLiquid(Vector3 direction)
    {
        if (NetworkServer.active)
            return;
        LiquidAsync(direction).Forget();
    }

    private async UniTask LiquidAsync(Vector3 direction)
    {
        // When the boss is not watching left the angle is mirrored to 180 − a, e.g. 30 becomes
        // 150.
        var angle = direction.GetAngle();

        if (!BossWatch.IsWatchingLeft)
        {
            angle *= -1;
            angle += 180;
        }

        // The sweep is centred on the aim: aim 90 with _liquidAngle 100 starts at 40, so a curve
        // value of 1 reaches 140.
        _liquidStartAngle = angle - (_liquidAngle / 2);

        float startTime = Time.time;

        while (Time.time < startTime + _attackDuration)
        {
            // The loop also stops once the skill's token source is gone or cancelled, which also
            // keeps the Yield below from reading a null source.
            if (SkillCancellationTokenSource == null || SkillCancellationTokenSource.IsCancellationRequested)
            {
                break;
            }

            float elapsedTime = Time.time - startTime;
            float t = Mathf.Clamp01(elapsedTime / _attackDuration);
            _currentProgress = t;

            float length = Mathf.Clamp01(_lengthCurve.Evaluate(t));
            UpdateTongueVisual(length * _maxTongueLength, _amplitudeCurve.Evaluate(length),
                _scrollCurve.Evaluate(length) * _scrollDistance);

            // Catching starts once t passes _pickUpStartTime / _attackDuration; with the defaults
            // 0.3 / 0.5 = 0.6, only the last 40% of the attack catches things.
            UpdatePositions(t > _pickUpStartTime / _attackDuration);
            HandleHolders();

            await UniTask.Yield(SkillCancellationTokenSource.Token);
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
        CleanupTongue(false);
    }

    private void CleanupTongue(bool dropHolders)
    {
        // Only with dropHolders set do held entities get released; otherwise the list is just
        // emptied.
        if (dropHolders)
        {
            foreach (var holderInfo in _holderInfos)
            {
                if (holderInfo.ItemHolderEntity == null)
                    continue;
                var holder = holderInfo.ItemHolderEntity.ItemHolderController;
                if (holder == null)
                    continue;
                holder.Drop();
            }
        }

        _holderInfos.Clear();
        _liquidizedItems.Clear();
        RpcClearTongue();
    }

    [ClientRpc]
    private void RpcClearTongue()
    {
        _currentPositions.Clear();
        _currentProgress = 0f;
        // With the list empty this hides the line renderer and end sprite.
        UpdatePositions(false);
    }

    private void UpdateTongueVisual(float length, float amplitude, float scrollDistance)
    {
        // For example, length 2.5 with _pointDistance 0.1 gives 25 points.
        var pointCount = Mathf.CeilToInt(length / _pointDistance);
        for (var i = 0; i < _holderInfos.Count; i++)
        {
            var holderInfo = _holderInfos[i];
            // HolderInfo is a struct, so the copy is changed and written back. Shifting by the
            // change in point count keeps a holder at the same distance from the tip: 40 points
            // shrinking to 35 moves index 10 to 5.
            holderInfo.Index += pointCount - _currentPositions.Count;
            _holderInfos[i] = holderInfo;
        }
        _currentPositions.Clear();

        // A single point would make the divisor below zero, so the tongue is left empty instead.
        if (pointCount <= 1)
            return;

        for (var i = 0; i < pointCount; i++)
        {
            var progress = Mathf.Clamp01((float)i / (pointCount - 1));
            var xPos = progress * length;
            // A sine along x whose phase scrolls with scrollDistance, with amplitude shaped along
            // the tongue by _sinApplyStrengthCurve.
            var yPos = Mathf.Sin(xPos / _sinFrequencyLength + scrollDistance) * amplitude *
                       _sinApplyStrengthCurve.Evaluate(progress);
            _currentPositions.Add(new Vector3(xPos, yPos, 0));
        }
    }

    private Vector3 GetRealPosition(int index)
    {
        // Out-of-range indices fall back to the origin rather than throwing.
        if (index < 0 || index >= _currentPositions.Count)
            return Vector3.zero;
        var pos = _currentPositions[index];
        var posCount = _currentPositions.Count - 1;
        var t = (float)index / posCount;
        // Each point samples the sweep curve at the overall progress plus its own offset along the
        // tongue, so different parts of the tongue can lead or lag the sweep.
        var angleCurveApplied = _currentProgress + (_angleSmoothCurve.Evaluate(t) / _attackDuration);
        pos = Quaternion.Euler(0, 0,
                _liquidStartAngle + (_liquidAngle * _liquidAngleCurve.Evaluate(angleCurveApplied))) *
              pos;
        pos.y *= YRatio;
        return pos;
    }

    private Vector3 ConvertToLineRendererTransform(Vector3 position)
    {
        if (_eaterBoss == null)
            return position;
        // Only scale and position of the line renderer transform are applied; its rotation is not.
        position = Vector3.Scale(position, _eaterBoss.TongueLineRenderer.transform.lossyScale);
        return _eaterBoss.TongueLineRenderer.transform.position + position;
    }

    private void UpdatePositions(bool checkLineCast)
    {
        if (_eaterBoss == null)
            return;

        if (_currentPositions.Count <= 1)
        {
            _eaterBoss.TongueLineRenderer.positionCount = 0;
            if (_eaterBoss.TongueEndSprite != null)
                _eaterBoss.TongueEndSprite.enabled = false;
            return;
        }

        var positions = new Vector3[_currentPositions.Count];
        for (var i = 0; i < positions.Length; i++)
        {
            positions[i] = GetRealPosition(i);
        }

        // Catching is decided on the server only; clients learn of catches through RpcAddHolder.
        if (checkLineCast && NetworkServer.active && _eaterBoss != null)
        {
            // With 25 points and skip 5 the cast segments are 0–5, 5–10, 10–15 and 15–20; the loop
            // breaks at 20 because 25 is out of range.
            for (var i = 0; i < positions.Length; i += _lineCastPositionSkipCount)
            {
                if (i + _lineCastPositionSkipCount >= positions.Length)
                    break;

                var pos1 = ConvertToLineRendererTransform(positions[i]);
                var pos2 = ConvertToLineRendererTransform(positions[i + _lineCastPositionSkipCount]);

                foreach (var item in ItemManager.Items)
                {
                    // Items held by a player or by any holder are skipped.
                    if (item.isPlayerItem ||
                        item.Holder != null)
                        continue;
                    var p = item.transform.position;
                    var r = item.Data.Interaction.CollisionRange;
                    // The hit radius is twice the item's collision range.
                    if (IsLineIntersectingCircle(pos1, pos2, p, r * 2))
                        AttachItem(i, item);
                }

                Debug.DrawLine(pos1, pos2, Color.red);
                var hits = Physics2D.LinecastAll(pos1, pos2);

                foreach (var hit in hits)
                {
                    var entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);
                    if (entity == null)
                        continue;

                    // For any non-invincible player hit by the cast, that player's Item is caught.
                    if (entity is Player { IsInvincible: false } player)
                        AttachItem(i, player.Item);
                }
            }
        }

        if (_eaterBoss == null)
            return;
        _eaterBoss.TongueLineRenderer.positionCount = positions.Length;
        _eaterBoss.TongueLineRenderer.SetPositions(positions);
        _eaterBoss.TongueEndSprite.enabled = true;
        if (positions.Length > 1)
        {
            UpdateTongueEndSprite(positions[^1], positions[^2]);
        }
        else if (positions.Length == 1)
        {
            UpdateTongueEndSprite(positions[^1], positions[^1]);
        }
        else
        {
            _eaterBoss.TongueEndSprite.enabled = false;
        }
    }

    private void AttachItem(int index, Item item)
    {
        if (_eaterBoss == null)
            return;

        // The item is recorded even when no holder entity is returned, so it is not tried again in
        // this cast.
        if (_liquidizedItems.Contains(item))
            return;
        if (item.id == "Item_Tomb")
            return;
        if (item.id == "Item_EaterJelly_Small")
            return;

        _liquidizedItems.Add(item);
        var holderEntity = _eaterBoss.GetHolderEntity(item);

        if (holderEntity == null)
            return;
        // The server adds the holder itself, then sends the same index to clients; the host
        // ignores the RPC.
        AddHolder(new HolderInfo(index, holderEntity));
        RpcAddHolder(index, holderEntity);
    }

    private void UpdateTongueEndSprite(Vector3 position, Vector3 secPosition)
    {
        position = ConvertToLineRendererTransform(position);
        secPosition = ConvertToLineRendererTransform(secPosition);
        if (_eaterBoss == null)
            return;
        if (_eaterBoss.TongueEndSprite != null)
        {
            _eaterBoss.TongueEndSprite.transform.position = position;
            var direction = secPosition - position;
            // The direction runs from the tip back along the tongue, with x flipped by the same
            // watch flag used for the sweep angle.
            direction.x *= BossWatch.IsWatchingLeft ? 1 : -1;
            _eaterBoss.TongueEndSprite.transform.localRotation =
                Quaternion.Euler(0, 0, direction.GetAngle());
            // A tip above the line renderer's origin draws both behind other sprites, otherwise in
            // front; the tip always sorts one above the line.
            if (_eaterBoss.TongueEndSprite.transform.position.y > _eaterBoss.TongueLineRenderer.transform.position.y)
            {
                _eaterBoss.TongueEndSprite.sortingOrder = -1;
                _eaterBoss.TongueLineRenderer.sortingOrder = -2;
            }
            else
            {
                _eaterBoss.TongueEndSprite.sortingOrder = 500;
                _eaterBoss.TongueLineRenderer.sortingOrder = 499;
            }
        }
    }

    [ClientRpc]
    private void RpcAddHolder(int index, ItemHolderEntity itemHolderEntity)
    {
        if (NetworkServer.active)
            return;
        AddHolder(new HolderInfo(index, itemHolderEntity));
    }

    private void AddHolder(HolderInfo holderInfo)
    {
        _holderInfos.Add(holderInfo);
    }

    private void HandleHolders()
    {
        if (_eaterBoss == null)
            return;

        for (var i = 0; i < _holderInfos.Count; i++)
        {
            var holderInfo = _holderInfos[i];
            // A holder whose index leaves the point range has slid off an end of the tongue and is
            // eaten on the server.
            if (holderInfo.Index < 0 || holderInfo.Index >= _currentPositions.Count)
            {
                _holderInfos.RemoveAt(i);
                // Step back so the element that moved into slot i is not skipped.
                i--;
                if (NetworkServer.active)
                    _eaterBoss.Eat(holderInfo.ItemHolderEntity);
            }
            else
            {
                var p = ConvertToLineRendererTransform(GetRealPosition(holderInfo.Index));
                // Held entities are moved to their tongue point each frame.
                holderInfo.ItemHolderEntity.ItemHolder.HoldParent.position = p;
            }
        }
    }

    private bool IsLineIntersectingCircle(Vector3 lineStart, Vector3 lineEnd, Vector3 circleCenter, float circleRadius)
    {
        // Line segment vector
        var lineDirection = lineEnd - lineStart;
        // Vector from lineStart to the circle center
        var toCircle = circleCenter - lineStart;

        // Project toCircle onto the line direction vector (normalized)
        var lineDirectionSqrMagnitude = lineDirection.sqrMagnitude;

        // Handle the edge case where the line is just a point (non-existent line)
        if (lineDirectionSqrMagnitude == 0)
        {
            return Vector3.Distance(lineStart, circleCenter) <= circleRadius;
        }

        // Calculate the projection factor
        var t = Mathf.Clamp01(Vector3.Dot(toCircle, lineDirection) / lineDirectionSqrMagnitude);

        // Closest point on the line segment to the circle center
        var closestPoint = lineStart + t * lineDirection;

        // Calculate the squared distance between the closest point on the line and the circle center
        var squaredDistToCircle = (closestPoint - circleCenter).sqrMagnitude;

        // Example: segment (0,0)–(10,0) and centre (3,2) give t 0.3, closest point (3,0) and
        // squared distance 4, so any radius of 2 or more counts as a hit.
        return squaredDistToCircle <= circleRadius * circleRadius;
    }

    /// <summary>
    /// Links a caught entity to an index in _currentPositions that UpdateTongueVisual shifts as the
    /// tongue changes length.
    /// </summary>
    private struct HolderInfo
    {
        public int Index;
        public ItemHolderEntity ItemHolderEntity;

        public HolderInfo(int index, ItemHolderEntity itemHolderEntity)
        {
            Index = index;
            ItemHolderEntity = itemHolderEntity;
        }
    }
}
