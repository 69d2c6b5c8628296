/*
 * Scales damage for repeated hits on the same entity. Each Tick counts another hit on that id, and
 * base damage doubles once for every _ticksPerDouble earlier hits. PurgeAbsent and Reset forget
 * the streaks.
 */
using System.Collections.Generic;
using UnityEngine.Pool;

public class DamageScaler
{
    private readonly float _baseDamage;
    private readonly int _ticksPerDouble;
    private readonly Dictionary<uint, int> _hitStreaks = new();

    public DamageScaler(float baseDamage, int ticksPerDouble = 5)
    {
        _baseDamage       = baseDamage;
        _ticksPerDouble   = ticksPerDouble;
    }

    public float Tick(uint entityNetId)
    {
        _hitStreaks.TryGetValue(entityNetId, out var streak);
        _hitStreaks[entityNetId] = streak + 1;

        var doublingsSoFar  = _ticksPerDouble > 0 ? streak / _ticksPerDouble : 0;
        // With the default of 5, hits 1-5 deal base damage, hits 6-10 deal double and hits 11-15
        // deal four times; a zero or negative setting never doubles.
        return _baseDamage * (1 << doublingsSoFar);
    }

    public void PurgeAbsent(HashSet<uint> presentEntities)
    {
        // Stale ids are gathered first, because removing keys while enumerating the dictionary
        // would throw.
        using var _ = ListPool<uint>.Get(out var stale);

        foreach (var kvp in _hitStreaks)
        {
            if (!presentEntities.Contains(kvp.Key))
            {
                stale.Add(kvp.Key);
            }
        }
        foreach (var uid in stale)
        {
            _hitStreaks.Remove(uid);
        }
    }

    public void Reset() => _hitStreaks.Clear();
}
