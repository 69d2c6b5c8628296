/*
 * Picks random spawn points inside an axis-aligned box centred on the object, and fades a warning
 * sprite and its minimap copy in or out. Show and hide calls are counted, so overlapping requests
 * fade in only on the first show and fade out only on the last matching hide.
 */
using DG.Tweening;
using Environment.Data;
using Unity.Cinemachine;
using UnityEngine;

public abstract class BoxSpawnZoneComponent : SpawnZoneComponent
{
    [SerializeField] protected Vector2 spawnBoxSize = new Vector2(35, 35);
    [SerializeField] private SpriteRenderer warningRange;
    [SerializeField] private SpriteRenderer miniMapWarningRange;
    /// <summary>
    /// Counts outstanding Show calls; only the step from 0 to 1 and the step from 1 to 0 run the
    /// fades.
    /// </summary>
    private int _warningRangeShowCount = 0;

    public override void HideWarningRange()
    {
        _warningRangeShowCount--;
        
        if (_warningRangeShowCount > 0)
            return;
        
        base.HideWarningRange();
        
        // DOKill stops any fade targeted at this transform, so a reversing fade does not compete
        // with one still running.
        transform.DOKill();
        warningRange.DOFade(0, 1).SetTarget(transform);
        miniMapWarningRange.DOFade(0, 1).SetTarget(transform);
    }

    public override void ShowWarningRange()
    {
        _warningRangeShowCount++;
        
        if (_warningRangeShowCount > 1)
            return;
        
        base.ShowWarningRange();
        
        transform.DOKill();
        warningRange.DOFade(1, 1).SetTarget(transform);
        miniMapWarningRange.DOFade(1, 1).SetTarget(transform);
    }

    private void OnDrawGizmosSelected()
    {
        Vector3 spawnPos = transform.position;

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(spawnPos, spawnBoxSize);
    }

    public override Vector2 GetSpawnPos(SpawnInfo spawnInfo)
    {
        Vector3 spawnPos = transform.position;

        // The default 35x35 box gives offsets between -17.5 and 17.5 on each axis.
        spawnPos.x += Random.Range(-spawnBoxSize.x * 0.5f, spawnBoxSize.x * 0.5f);
        spawnPos.y += Random.Range(-spawnBoxSize.y * 0.5f, spawnBoxSize.y * 0.5f);

        return spawnPos;
    }
}
