/*
 * Base for spawn zones. Each zone must return a spawn position for a SpawnInfo, while OnCreate and
 * the warning-range hooks do nothing unless overridden.
 */
using Environment.Data;
using UnityEngine;

public abstract class SpawnZoneComponent : MonoBehaviour
{
    [SerializeField] private bool dontDestroy;
    public bool DontDestroy => dontDestroy;

    public abstract Vector2 GetSpawnPos(SpawnInfo spawnInfo);

    public virtual void OnCreate() { }
    public virtual void ShowWarningRange() { }
    public virtual void HideWarningRange() { }
}
