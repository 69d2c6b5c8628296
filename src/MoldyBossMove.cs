/*
 * Moves a boss in a fixed direction at a constant speed and bounces it off the world bounds, as in
 * a pinball. Each frame it takes the nearest edge point and, when that is within a given distance,
 * reflects the heading once per edge it enters. Speed is the base speed passed in plus a spin
 * speed that SetSpinMoveSpeed can change mid-run. A new call or StopMove cancels the running loop
 * through the shared cancellation source.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;

/// <summary>
/// 发霉boss移动控制，包含追踪玩家移动和碰到边界自动反弹时候的移动
/// </summary>
public class MoldyBossMove : BossChase
{
    private enum BoundType
    {
        None,       // 无边界
        Top,        // 上边界
        Bottom,     // 下边界
        Left,       // 左边界
        Right       // 右边界
    }

    /// <summary>
    /// Remembers the edge last bounced off, so the heading is reflected only once while the boss
    /// stays within range of that edge.
    /// </summary>
    private BoundType _lastBoundType;
    private float _spinMoveSpeed;
    private float _chaseMoveSpeed = 1f;

    /// <summary>
    /// 碰到边界自动反弹时候的移动（总是匀速前进），有一个持续移动的方向和速度
    /// </summary>  
    public async UniTask MoldySpinBoundMove(Vector2 dir, float boundDistance, float defaultMoveSpeed)
    {
        _chaseMoveSpeed = defaultMoveSpeed;
        MoveCancellationTokenSource?.Cancel();
        // Cancels any earlier move loop, then links the new token to object destruction so the
        // loop also ends when the boss is destroyed.
        MoveCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var moveToken = MoveCancellationTokenSource.Token;
        await UniTask.WaitForSeconds(0.5f);

        //转换成角度
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        // The movement component is turned off so it does not override the velocity set here each
        // frame; it is turned back on when the loop ends or on StopMove.
        RigidBodyMove.enabled = false;
        while (!moveToken.IsCancellationRequested)
        {
            var pos = BossBase.CurrentEntity.CenterPos;
            var edgePoint = WorldBound.FindClosestEdgePoint(pos);
            Debug.DrawLine(pos, edgePoint, Color.red);
            Vector3 direction = Quaternion.Euler(0, 0, angle) * Vector2.right;
            //判断离边界的距离，在距离范围内，强行设置他的边界
            if (Vector2.Distance(edgePoint, pos) <= boundDistance)
            {
                //碰到边界的话，设置他的边界
                Vector2 normal = (pos - edgePoint).normalized;

                //判断碰到的边界类型
                BoundType boundType = GetBoundType(normal);
                // Only a change of edge triggers a reflection; staying near the same edge keeps
                // the reflected heading. Example: moving right into the right edge gives normal
                // (-1, 0), so it reflects to (-1, 0).
                if (_lastBoundType != boundType)
                {
                    Vector2 reflect = Vector2.Reflect(direction.normalized, normal);
                    angle = Mathf.Atan2(reflect.y, reflect.x) * Mathf.Rad2Deg;
                    direction = Quaternion.Euler(0, 0, angle) * Vector3.right;
                    // The 0.5-unit push moves the boss back inside the bound so it does not
                    // re-enter the range at once.
                    transform.position += (direction * 0.5f);
                    _lastBoundType = boundType;
                }
            }
            else
            {
                _lastBoundType = BoundType.None;
            }
            // 按当前方向设置速度
            RigidBodyMove.Rigidbody2D.linearVelocity = direction * (_chaseMoveSpeed + _spinMoveSpeed);
            //直接继续移动
            await UniTask.Yield(PlayerLoopTiming.Update, moveToken);
        }
        RigidBodyMove.enabled = true;
        RigidBodyMove.Rigidbody2D.linearVelocity = Vector2.zero;
    }

    public override void StopMove()
    {
        base.StopMove();
        RigidBodyMove.enabled = true;
        RigidBodyMove.Rigidbody2D.linearVelocity = Vector2.zero;
        // Both speeds are zeroed; a later MoldySpinBoundMove restores the base speed, but the spin
        // speed stays 0 until set again.
        _spinMoveSpeed = 0;
        _chaseMoveSpeed = 0;
    }

    /// <summary>
    /// The normal points from the edge towards the boss, so an upward normal means the bottom edge.
    /// Within 0.1 degrees only, so diagonal normals near corners give None.
    /// </summary>
    private BoundType GetBoundType(Vector2 normal)
    {
        //判断 normal 向量是否接近上下左右方向
        //如果接近，返回对应的边界类型
        if (Vector2.Angle(normal, Vector2.up) < 0.1f)
            return BoundType.Bottom;
        if (Vector2.Angle(normal, Vector2.down) < 0.1f)
            return BoundType.Top;
        if (Vector2.Angle(normal, Vector2.left) < 0.1f)
            return BoundType.Right;
        if (Vector2.Angle(normal, Vector2.right) < 0.1f)
            return BoundType.Left;

        return BoundType.None;
    }

    public override bool Weaved()
    {
        return true;
    }

    /// <summary>
    /// 设置旋转阶段的移动速度
    /// </summary>
    public void SetSpinMoveSpeed(float speed)
    {
        // Read every frame by the move loop, so the change applies from the next frame on.
        _spinMoveSpeed = speed;
    }
}
