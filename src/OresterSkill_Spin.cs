/*
 * Runs a boss spin attack in which the boss drifts toward players or bullet monsters, grabs
 * grounded players and monsters it touches, whirls them around itself and flings them. Skill
 * drives the frame loop: it integrates the _realVelocity that MoveNice and its charge routines
 * steer, and it scans nearby items each frame. A grab goes through OnAttackItem, and its pickup
 * callback OnPickUp picks a release angle and sends RpcRotateHolder. RotateHolder orbits the
 * holder on every client, drops the item on the server, and subscribes OnClientUnHold, which
 * launches the released item. Grabbed items stay in _attackedItem until one second after release,
 * and launched homing missiles stay in _bullets until Update turns escaped ones into monsters.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using DG.Tweening;
using Mirror;
using UnityEngine;
using ZLinq;

public class OresterSkill_Spin : BossSkillHolder
{
    /// <summary>
    /// Which kind of target MoveNice charges at next.
    /// </summary>
    private enum SpinTargetState
    {
        Player,
        BulletMonster
    }

    /// <summary>
    /// Seconds the spin lasts before Skill starts to wind down.
    /// </summary>
    [SerializeField] private float _spinTime = 15;
    [SerializeField] private string _spinHash = "Spin";
    private static readonly int SpinEndHash = Animator.StringToHash("SpinEnd");
    /// <summary>
    /// Items grabbed during this spin. Each is removed one second after its release, and both
    /// GetTargetPlayer and the item scan in Skill skip anything listed here.
    /// </summary>
    private List<Item> _attackedItem = new();
    /// <summary>
    /// Floor tilt in degrees. YRatio is the absolute cosine of it, so 45° gives about 0.707 and
    /// every orbit is an ellipse flattened to that height.
    /// </summary>
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private Transform _particleObject;
    [SerializeField] private int _spinAttackCount = 5;
    [SerializeField] private float _chargeAttackSize;
    private float _currentSpinTime;
    private Transform _particleParent;
    protected int SpinHash;
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    [SerializeField] private Transform _holderParent;
    private ItemHolderEntitySpawner _itemHolderEntitySpawner;
    private OresterBoss _oresterBoss;
    /// <summary>
    /// Scale applied to _realVelocity when the boss moves; the charge routines overwrite it.
    /// </summary>
    private float _speedMultiplier = 5;

    private SpinTargetState _spinTargetState;
    [SerializeField] private float _radius = 1;
    private CancellationTokenSource _moveTokenSource;
    private List<Bullet> _bullets = new();
    /// <summary>
    /// Written by the charge routines, then integrated and damped by Skill each frame.
    /// </summary>
    private Vector3 _realVelocity;

    /// <summary>
    /// False when the boss is not an OresterBoss.
    /// </summary>
    public override bool IsAttackable => _oresterBoss?.HasState(OresterBoss.OresterState.Spin) ?? false;


    private void OnDrawGizmos()
    {
        // Gizmos can be drawn before Init runs, so the parent boss is looked up here.
        if (BossBase == null && Application.isEditor)
            BossBase = GetComponentInParent<BossBase>();

        Gizmos.color = Color.red;
        // Half-circle arc of diameter SkillScaleField, flattened by YRatio like the spin orbit.
        GizmosExtensions.DrawWireArc2(_holderParent.position, new Vector3(-1, 0, 0), 180, SkillScaleField / 2, 4f,
            YRatio);
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _oresterBoss = bossBase as OresterBoss;
        SpinHash = Animator.StringToHash(_spinHash);
        // Remembered so Skill can reattach the particle after StopSkill detaches it.
        _particleParent = _particleObject.parent;
        _itemHolderEntitySpawner = BossBase.GetComponent<ItemHolderEntitySpawner>();
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Once detached, the particle stays where it is instead of following the boss.
        _particleObject.SetParent(null);
        // Ends MoveNice and any charge it is running.
        _moveTokenSource?.Cancel();
        _oresterBoss?.SetState(OresterBoss.OresterState.Normal);
        BossMove.StopMove();
        _oresterBoss?.StopSpinSound();
    }


    private async UniTask ChargeToPlayer()
    {
        var target = GetTargetPlayer();
        if (target == null) return;
        // Kept so the charge can tell when the boss has passed the target: it ends once the
        // direction to the target turns more than 90° from this one.
        var startDirection = target.transform.position - BossBase.transform.position;
        // The loop also ends when no token source exists, because a null result does not equal
        // false.
        while (_moveTokenSource?.Token.IsCancellationRequested == false)
        {
            if (target == null) break;
            var toTarget = target.transform.position - BossBase.transform.position;
            // Accelerates at 6 units/s² toward the target, capped at speed 8 before the multiplier
            // (15 for the awaken-only skill, else 3). Skill is what applies this velocity.
            _realVelocity += toTarget.normalized * Time.deltaTime * 6f;
            _realVelocity = Vector3.ClampMagnitude(_realVelocity, 8f);
            _speedMultiplier = isAwakenOnlySkill ? 15 : 3f;
            // Vector2.Dot drops z and compares only the x and y directions.
            if (Vector2.Dot(startDirection.normalized, toTarget.normalized) < 0) break;

            await UniTask.Yield(_moveTokenSource.Token);
        }
    }

    private BulletEnemy GetClosetBulletMonster()
    {
        BulletEnemy closetTarget;
        if (_oresterBoss == null) return null;
        var bulletEnemies = _oresterBoss.GetBulletEnemies();
        if (bulletEnemies.Count() == 0) return null;
        // Picks the bullet enemy whose CenterPos is nearest in 2D to this skill's transform.
        closetTarget = bulletEnemies.OrderBy(x => Vector2.Distance(x.CenterPos, transform.position))
            .FirstOrDefault()?.GetComponent<BulletEnemy>();
        return closetTarget;
    }

    private async UniTask ChargeToBulletMonster()
    {
        var closetTarget = GetClosetBulletMonster();
        if (closetTarget == null) return;
        var startDirection = closetTarget.transform.position - BossBase.transform.position;
        while (_moveTokenSource?.Token.IsCancellationRequested == false)
        {
            if (closetTarget == null) break;
            var toTarget = closetTarget.transform.position - BossBase.transform.position;
            _realVelocity += toTarget.normalized * Time.deltaTime * 6f;
            // Same steering as ChargeToPlayer, but capped at 3 with multiplier 5.
            _realVelocity = Vector3.ClampMagnitude(_realVelocity, 3f);
            _speedMultiplier = 5;
            if (Vector2.Dot(startDirection.normalized, toTarget.normalized) < 0) break;

            await UniTask.Yield(_moveTokenSource.Token);
        }
    }

    private async UniTask WaitAndMove()
    {
        // Runs after a player is grabbed. It halts movement at once, then restarts the move loop
        // after one second unless the skill is cancelled first. With no skill token source,
        // movement stays halted.
        _moveTokenSource?.Cancel();
        if (SkillCancellationTokenSource == null) return;
        await UniTask.Delay(1000, cancellationToken: SkillCancellationTokenSource.Token);
        MoveNice().Forget();
    }

    private async UniTask MoveNice()
    {
        _moveTokenSource?.Cancel();
        // Linked only to object destruction, not to the skill token, so the loop runs until
        // StopSkill or WaitAndMove cancels it.
        _moveTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        while (!_moveTokenSource.Token.IsCancellationRequested)
        {
            await UniTask.Yield(_moveTokenSource.Token);
            // Falls back to chasing a player once every bullet monster is gone.
            if (_spinTargetState == SpinTargetState.BulletMonster &&
                GetClosetBulletMonster() == null) _spinTargetState = SpinTargetState.Player;

            switch (_spinTargetState)
            {
                case SpinTargetState.Player:
                    await ChargeToPlayer();
                    // Together with the shared wait below, a player charge is followed by a 0.4 s
                    // pause and a bullet-monster charge by 0.2 s.
                    await UniTask.WaitForSeconds(0.2f, cancellationToken: _moveTokenSource.Token);
                    break;
                case SpinTargetState.BulletMonster:
                    await ChargeToBulletMonster();
                    break;
            }

            await UniTask.WaitForSeconds(0.2f, cancellationToken: _moveTokenSource.Token);

            // Range(0, 4) returns 0 to 3. While bullet enemies exist, one choice in four goes
            // after a player and three after a bullet monster.
            if (_oresterBoss?.GetBulletEnemies().Any() == true)
                _spinTargetState = UnityEngine.Random.Range(0, 4) == 0
                    ? SpinTargetState.Player
                    : SpinTargetState.BulletMonster;
            else
                _spinTargetState = SpinTargetState.Player;
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _spinTargetState = SpinTargetState.Player;
        _attackedItem.Clear();
        _particleObject.SetParent(_particleParent);
        _particleObject.localPosition = Vector3.zero;
        BossAnimator.SetTrigger(SpinHash);
        BossWatch.SetWatchDir(-Vector3.right);

        // Velocity is zeroed right after this call; MoveNice only starts steering after its first
        // yield.
        MoveNice().Forget();
        _realVelocity = Vector3.zero;
        _currentSpinTime = _spinTime;
        while (!cancellationToken.IsCancellationRequested)
        {
            _currentSpinTime -= Time.deltaTime;
            // Winds down when time runs out or no target remains. It first waits until the spawner
            // holds nothing, so every grabbed item has been released, then plays the end animation
            // for 0.6333 s before StopSkill.
            if (_currentSpinTime <= 0 ||
                BossBase.SearchTarget.TargetEntity == null)
            {
                await UniTask.WaitUntil(() => _itemHolderEntitySpawner?.GetHoldingItems().Count == 0,
                    cancellationToken: cancellationToken);

                BossAnimator.SetTrigger(SpinEndHash);
                await UniTask.WaitForSeconds(0.6333f, cancellationToken: cancellationToken);
                StopSkill();
                return;
            }


            // The damping below scales velocity by (1 − 2·dt) each frame, so without steering the
            // speed falls to about 13% after one second.
            var newPosition = BossBase.transform.position + _realVelocity * _speedMultiplier * Time.deltaTime;
            BossBase.transform.position = WorldBound.Clamp(newPosition, 1);
            _realVelocity -= _realVelocity * (Time.deltaTime * 2f);


            // The search radius is twice _chargeAttackSize. Player items must also lie within
            // _chargeAttackSize itself and not be ignored, invincible or rolling.
            foreach (var item in ItemManager.GetItemsInRange(BossBase.transform.position, _chargeAttackSize * 2))
            {
                if (_attackedItem.Contains(item)) continue;
                if (!item.IsGrounded) continue;
                if (item.IsHeld) continue;
                if (item.isPlayerItem)
                {
                    if (Vector2.Distance(item.transform.position, BossBase.transform.position) > _chargeAttackSize)
                        continue;
                    var player = item.GetComponent<Player>();
                    if (player.IsIgnore || player.IsInvincible || player.IsRolling)
                        continue;
                }

                // Without a spawner, nothing is grabbed or thrown.
                if (_itemHolderEntitySpawner == null) continue;
                var livingEntity = item.GetComponent<LivingEntity>();
                if (livingEntity != null)
                {
                    // Living players and monsters are grabbed, and dead ones are skipped; grabbing
                    // a player also pauses movement through WaitAndMove. Every other item,
                    // including living entities of other types, is tossed about 5 units away in a
                    // random direction.
                    if (item.Type is ItemType.Player or ItemType.Monster)
                    {
                        if (livingEntity.IsDead) continue;
                        OnAttackItem(item);
                        if (item.Type != ItemType.Player) continue;
                        WaitAndMove().Forget();
                        continue;
                    }
                }

                item.ThrowToPoint(
                    CurrentEntity.transform.position + (Vector3)Random.insideUnitCircle.normalized * 5, 0.5f,
                    8, true);
            }

            await UniTask.Yield(cancellationToken);
        }
    }

    private float GetAttackAngle(Vector3 target, Vector3 myTargetPos)
    {
        var dir = target - myTargetPos;
        var distance = dir.magnitude;
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        if (distance < float.Epsilon) return angle;

        // Finds the orbit angle whose counterclockwise tangent passes through target, so an item
        // released there flies at it. For radius 1 and distance 2, asin(0.5) = 30°, so the angle
        // is turned back 60° from the direct direction. Within radius·√2 of the target, the direct
        // angle is returned.
        if (Mathf.Pow(distance, 2) < Mathf.Pow(_radius, 2) * 2) return angle;
        angle += (90 - Mathf.Asin(Mathf.Clamp(_radius / dir.magnitude, 0f, 1f)) * Mathf.Rad2Deg) * -1;
        // Used only by the debug lines below.
        Vector2 localHoldPos = GetLocalPosByAngle(angle);
        localHoldPos.y *= YRatio;

        Debug.DrawLine(myTargetPos, myTargetPos + (Vector3)localHoldPos, Color.red, 1f);
        Debug.DrawLine(myTargetPos, target, Color.blue, 1f);
        Debug.DrawLine(myTargetPos + (Vector3)localHoldPos, target, Color.green, 1f);
        return angle;
    }

    private Player GetTargetPlayer()
    {
        var targetPlayer = BossBase.SearchTarget.TargetEntity as Player;
        // Prefers the boss's current target unless it is dead or currently grabbed. Otherwise it
        // takes the nearest living, ungrabbed player, or returns null. The choice is also stored
        // in Target.
        if (targetPlayer is { IsDead: false } && !_attackedItem.Contains(targetPlayer.Item))
        {
            Target = targetPlayer;
            return Target as Player;
        }

        var players = PlayerManager.Players;

        players = players.OrderBy(p => Vector2.Distance(p.transform.position, BossBase.transform.position)).ToList();
        players = players.Where(p => !p.Player.IsDead && !_attackedItem.Contains(p.Player.Item)).ToList();
        var player = players.FirstOrDefault();
        Target = player?.Player;
        if (Target == null) return null;
        return Target as Player;
    }

    public void OnAttackItem(Item item)
    {
        // If the spawner has no free holder, the item is neither grabbed nor marked.
        var holder = _itemHolderEntitySpawner?.GetHolder();
        if (holder == null) return;

        _attackedItem.Add(item);
        float randomAngle = 0;
        // Angle 0 puts the held item _radius units to the right of the holder parent.
        Vector2 localHoldPos = GetLocalPosByAngle(randomAngle, YRatio);
        holder.ItemHolder.HoldParent.localPosition = localHoldPos;
        holder.ItemHolder.NetworkfixHoldingItem = false;
        // OnPickUp unsubscribes itself, so each grab is aimed once.
        holder.ItemHolder.OnPickupEvent += OnPickUp;
        holder.ItemHolderController.PickUpItem(item);
    }

    private void OnPickUp(object sender, ItemEventArgs e)
    {
        // Only the server aims and sends the RPC.
        if (NetworkServer.active == false) return;
        if (e.ItemHolder == null) return;

        e.ItemHolder.OnPickupEvent -= OnPickUp;
        var targetPlayer = GetTargetPlayer();

        float randomAngle = 0;

        // Both branches give two turns, so duration is 1 second.
        var spinCount = 2;

        if (e.Item.isPlayerItem)
        {
            spinCount = 2;
        }


        float duration = 0.5f * spinCount;


        if (targetPlayer == null)
        {
            randomAngle = UnityEngine.Random.Range(0f, 360f);
        }
        else
        {
            Vector2 futurePos = targetPlayer.GetFuturePositionCenter(duration);
            // The release origin is the holder parent shifted along the normalized velocity by
            // duration units, which is 1 unit for a 1 s spin.
            var bulletSpawnPos = _holderParent.transform.position + _realVelocity.normalized * duration;
            randomAngle = GetAttackAngle(futurePos, bulletSpawnPos);
        }

        var bulletEnemyAttack = e.Item.GetComponent<BulletEnemyAttack>();
        if (bulletEnemyAttack != null)
        {
            // Stops the grabbed bullet enemy's own attack before it is spun.
            bulletEnemyAttack.RpcCancelTask();
            bulletEnemyAttack.OnAttackEnd();
        }

        RpcRotateHolder(e.ItemHolder, randomAngle, spinCount, duration);
    }

    [ClientRpc]
    private void RpcRotateHolder(ItemHolder holder, float angle, int count, float duration)
    {
        RotateHolder(holder, angle, count, duration).Forget();
    }


    private async UniTask RotateHolder(ItemHolder holder, float angle, int count, float duration)
    {
        holder.OnServerUnHoldEvent += OnClientUnHold;
        var item = holder.HoldingItem;
        if (item == null) return;


        // The sprite turns to the aimed angle plus count full turns; with angle 30 and two turns
        // it ends at 750°.
        var endRotate = angle + 360 * count;
        item.itemSpriteTransform.DOLocalRotate(new Vector3(0, 0, endRotate), duration, RotateMode.FastBeyond360);

        item.DoLocalMoveTween(Vector3.zero, 0.15f);

        await UniTask.WaitForSeconds(0.05f);

        // After the 0.05 s settle, the orbit runs for the remaining time, 0.95 s for a 1 s spin.
        duration -= 0.05f;
        float startRotate = 0;

        var startTime = Time.time;

        Vector2 localHoldPos = GetLocalPosByAngle(startRotate, YRatio);
        var attackCount = 0;
        // On the server, a held player is hit every tickAttackTime, starting immediately. Hits
        // come at most once per frame and at most _spinAttackCount times, because the loop ends
        // before the next tick time reaches duration. Each hit deals an equal share of the damage
        // (9 flat for the awaken-only skill), ignores armor and has zero strength.
        float tickAttackTime = duration / _spinAttackCount;
        while (startTime + duration > Time.time)
        {
            if (Time.time - startTime > 0.1f && item.transform.parent != null) item.transform.localPosition = Vector3.zero;
            if (item.isPlayerItem && NetworkServer.active)
                if (tickAttackTime * attackCount < Time.time - startTime)
                {
                    attackCount++;
                    var attackEvent = GetAttackEvent(Vector3.zero).Build();
                    attackEvent.strength = 0;
                    attackEvent.damage /= _spinAttackCount;
                    attackEvent.damageType |= DamageType.IgnoreArmor;
                    if (isAwakenOnlySkill) attackEvent.damage = 9;
                    attackEvent.knockBackTime = 0.2f;

                    var player = item.GetComponent<Player>();
                    if (player != null) DamageTakerExtension.TakeDamage(player, attackEvent);
                }


            await UniTask.Yield();
            // The orbit lerps from 0° to endRotate, so the holder finishes at the aimed angle
            // after the full turns; Lerp clamps t at 1.
            var newRot = Mathf.Lerp(startRotate, endRotate, (Time.time - startTime) / duration);

            localHoldPos = GetLocalPosByAngle(newRot, YRatio);
            holder.HoldParent.localPosition = localHoldPos;
        }

        // Only the server drops the item, releasing it at the aimed angle.
        if (!NetworkServer.active) return;

        localHoldPos = GetLocalPosByAngle(endRotate, YRatio);
        item.Drop();
    }

    /// <summary>
    /// Registers a bullet for Update to watch; the bullet's destroy event removes it again.
    /// </summary>
    public void AddManagedBullet(Bullet bullet)
    {
        bullet.OnLocalBulletDestroy += OnLocalBulletDestroy;
        _bullets.Add(bullet);
    }

    protected override void Update()
    {
        base.Update();

        // Iterates backward because destroying a bullet can remove it from the list through
        // OnLocalBulletDestroy.
        for (int i = _bullets.Count - 1; i >= 0; i--)
        {
            var bullet = _bullets[i];
            if(bullet == null) continue;
            if (!bullet.gameObject.activeSelf) continue;
            // A managed bullet that leaves the world while at least 3 units from the holder
            // becomes a bullet monster at the point where it left.
            if (WorldBound.IsIn(bullet.transform.position)) continue;
            if (Vector2.Distance(bullet.transform.position,_holderParent.position) < 3) continue;
            WaveManager.SpawnMonster("Entity_BulletMonster_166",bullet.transform.position, SummonType.Manager);
            bullet.Destroy();
        }
    }

    private void OnLocalBulletDestroy(Bullet bullet)
    {
        // Unsubscribing ensures each bullet is handled once.
        bullet.OnLocalBulletDestroy -= OnLocalBulletDestroy;
        if (_bullets.Contains(bullet))
        {
            _bullets.Remove(bullet);
        }
    }

    private void OnClientUnHold(object sender, ItemEventArgs e)
    {
        if (e.ItemHolder == null) return;
        if (!NetworkServer.active) return;
        e.ItemHolder.OnServerUnHoldEvent -= OnClientUnHold;
        // Dividing y by YRatio turns the elliptical hold offset back into a circular radius
        // vector. Rotating that by 90° below gives the counterclockwise tangent, the item's
        // direction of travel at release.
        Vector3 launchDir = e.ItemHolder.HoldParent.localPosition;
        launchDir.y /= YRatio;

        if (e.Item.isPlayerItem)
        {
            var targetPlayer = e.Item.GetComponent<Player>();
            WaitAndKnockBack(targetPlayer).Forget();
        }
        else
        {
            var enemy = e.Item.GetComponent<LivingEntity>();
            var bullet = e.Item.GetComponent<BulletEnemyAttack>();
            if (enemy != null)
            {
                // Detached from the holder so it moves on its own.
                if (enemy.transform.parent != null) enemy.transform.SetParent(null);
                var attackEvent = GetAttackEvent(Vector3.zero).Build();
                attackEvent.strength = 0;
                attackEvent.damageType |= DamageType.IgnoreArmor;
                Vector2 dir = Quaternion.Euler(0, 0, 90) * launchDir;
                var monsterBullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(enemy.CenterPos,
                    enemy.CenterPos + dir, BulletType.MonsterBullet, 30, 9, attackEvent);

                var targetPlayer = GetTargetPlayer();
                if (targetPlayer != null)
                    if (monsterBullet is HomingMissile missile)
                    {
                        // Leads the target by its travel time at missile speed, then blends 0.3 of
                        // the tangent direction into the unit aim.
                        var timeToTarget = Vector2.Distance(targetPlayer.CenterPos, enemy.CenterPos) / missile.Speed;
                        var futurePos = targetPlayer.GetFuturePositionCenter(timeToTarget);
                        var dirToTarget = (futurePos - enemy.CenterPos).normalized;
                        dirToTarget = dir.normalized * 0.3f + dirToTarget;
                        missile.Fire(enemy.CenterPos + dirToTarget.normalized);
                        // Only homing missiles fired at a target are tracked for Update.
                        AddManagedBullet(monsterBullet);
                    }

                if (bullet != null) bullet.WaitAndRelease();
            }
        }

        // After one second the item can be grabbed again.
        WaitAndRemoveAttackedItem(e.Item).Forget();
    }

    private async UniTask WaitAndRemoveAttackedItem(Item item)
    {
        await UniTask.Delay(1000);
        _attackedItem.Remove(item);
    }

    private async UniTask WaitAndKnockBack(Player player)
    {
        // Waits one frame before the knockback RPC.
        await UniTask.Yield();
        RpcThrowPlayer(player);
    }

    [ClientRpc]
    private void RpcThrowPlayer(Player player)
    {
        if (player == null) return;
        var attackEvent = GetAttackEvent(Vector3.zero).Build();
        // Force shrinks with resistance; a resistance of 0.25 leaves 75% of the force.
        var resist = 1 - player.Stat.KnockBackResistance.Value;
        var knockBackForce = attackEvent.Force * resist;

        player.Move.SuperKnockBack(knockBackForce,attackEvent);
    }

    private Vector2 GetLocalPosByAngle(float angle, float yRatio = 1)
    {
        // Point on an ellipse of radius _radius with y scaled by yRatio; the default of 1 gives a
        // circle.
        return new Vector2(Mathf.Cos(Mathf.Deg2Rad * angle), Mathf.Sin(Mathf.Deg2Rad * angle) * yRatio) * _radius;
    }
}
