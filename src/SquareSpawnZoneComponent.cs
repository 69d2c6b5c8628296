/*
 * Spawns in four rectangular bands that frame a square area: left and right bands are boxSize wide
 * and spawnRange.y tall, and top and bottom bands are spawnRange.x wide and boxSize tall. Awake
 * builds the bands once from the position at that moment, and GetSpawnPos draws a random point
 * from one of them, scaled by localScale. ShowWarningRange and HideWarningRange are counted, so
 * overlapping callers fade the warning sprites in once and out only after the last one hides.
 */
using System.Collections.Generic;
using DG.Tweening;
using Environment.Data;
using UnityEngine;
using Random = UnityEngine.Random;

[SpawnName("Square", "상하좌우 4방향에 적 소환")]
public class SquareSpawnZoneComponent : SpawnZoneComponent
{
    [SerializeField] private float boxSize = 3f;
    [SerializeField] private Vector2 spawnRange = new(35f, 35f);

    [SerializeField] private SpriteRenderer[] warningRange;
    [SerializeField] private SpriteRenderer[] miniMapWarningRange;
    private List<Bound> _spawnBounds = new();

    /// <summary>
    /// Number of outstanding ShowWarningRange calls. Fading happens only on the first show and when
    /// hides bring the count back to zero.
    /// </summary>
    private int _warningRangeShowCount;

    private void Awake()
    {
        InitializeBound();
    }

    public override void HideWarningRange()
    {
        _warningRangeShowCount--;
        if (_warningRangeShowCount > 0)
        {
            return;
        }
        base.HideWarningRange();
        // Killing the tweens targeted at the transform stops a fade-in that is still running, so
        // the two fades never overlap on the same sprites.
        transform.DOKill();
        foreach (var i in warningRange)
        {
            // SetTarget(transform) ties each fade to the transform, so the next DOKill can find
            // it.
            i.DOFade(0, 1f).SetTarget(transform);
        }

        foreach (var i in miniMapWarningRange)
        {
            i.DOFade(0, 1f).SetTarget(transform);
        }
    }

    public override void ShowWarningRange()
    {
        _warningRangeShowCount++;
        if (_warningRangeShowCount > 1)
        {
            return;
        }

        base.ShowWarningRange();
        transform.DOKill();
        foreach (var i in warningRange)
        {
            i.DOFade(1, 1f).SetTarget(transform);
        }

        foreach (var i in miniMapWarningRange)
        {
            i.DOFade(1, 1f).SetTarget(transform);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        var bound = new Bound();
        var sizeY = new Vector3(boxSize, spawnRange.y);
        var sizeX = new Vector3(spawnRange.x, boxSize);

        var scaleXPos = spawnRange.x * 0.5f + boxSize * 0.5f;
        var scaleYPos = spawnRange.y * 0.5f + boxSize * 0.5f;

        var left = transform.position + Vector3.left * scaleXPos;
        // The gizmo multiplies both centers and sizes by localScale, showing the bands as they
        // appear at that scale.
        bound.InitializeByCenterSize((Vector2)left * (Vector2)transform.localScale, (Vector2)sizeY * (Vector2)transform.localScale);
        bound.DrawGizmos();
        var right = transform.position + Vector3.right * scaleXPos;
        bound.InitializeByCenterSize((Vector2)right * (Vector2)transform.localScale, (Vector2)sizeY * (Vector2)transform.localScale);
        bound.DrawGizmos();
        var top = transform.position + new Vector3(0, 1f) * scaleYPos;
        bound.InitializeByCenterSize((Vector2)top * (Vector2)transform.localScale, (Vector2)sizeX * (Vector2)transform.localScale);
        bound.DrawGizmos();
        var bottom = transform.position + Vector3.down * scaleYPos;
        bound.InitializeByCenterSize((Vector2)bottom * (Vector2)transform.localScale, (Vector2)sizeX * (Vector2)transform.localScale);
        bound.DrawGizmos();
    }

    private void InitializeBound()
    {
        var sizeY = new Vector3(boxSize, spawnRange.y);
        var sizeX = new Vector3(spawnRange.x, boxSize);

        // Each band center is half the range plus half the box from the middle, which places it
        // just outside the square. With the defaults of 35 and 3 that is 17.5 + 1.5 = 19 units.
        var scaleXPos = spawnRange.x * 0.5f + boxSize * 0.5f;
        var scaleYPos = spawnRange.y * 0.5f + boxSize * 0.5f;

        var left = new Bound();
        var leftCenter = transform.position + Vector3.left * scaleXPos;
        left.InitializeByCenterSize(leftCenter, sizeY);
        _spawnBounds.Add(left);

        var right = new Bound();
        var rightCenter = transform.position + Vector3.right * scaleXPos;
        right.InitializeByCenterSize(rightCenter, sizeY);
        _spawnBounds.Add(right);

        var top = new Bound();
        var topCenter = transform.position + new Vector3(0, 1f) * scaleYPos;
        top.InitializeByCenterSize(topCenter, sizeX);
        _spawnBounds.Add(top);

        var bottom = new Bound();
        var bottomCenter = transform.position + Vector3.down * scaleYPos;
        bottom.InitializeByCenterSize(bottomCenter, sizeX);
        _spawnBounds.Add(bottom);
    }

    public override Vector2 GetSpawnPos(SpawnInfo spawnInfo)
    {
        // The picked point already includes the position captured in Awake, and it is then
        // multiplied component-wise by localScale.
        return Bound.GetSameSizeRandomBound(_spawnBounds).GetRandomPos() * (Vector2)transform.localScale;
    }
}
