/*
 * Drops experience on the server when something breaks. The count comes from a weighted list, or
 * from a fixed count in critical mode. Every piece gets its own rank, rolled from a second
 * weighted list, before ExpManager spawns it within the chosen radius. Both rolls use the same
 * cumulative-weight scheme, with fallbacks for empty or zero-weight lists.
 */
using System.Collections.Generic;
using ABCRank = Data.ABCRank;
using UnityEngine;
using Mirror;

public class SpawnExpEvent : BreakedEvent
{
    /// <summary>
    /// One option in the count roll; weights are relative, so they need not add up to 100.
    /// </summary>
    [System.Serializable]
    public struct CountWeight
    {
        [Tooltip("떨어뜨릴 경험치 개수")]
        public int count;
    
        [Tooltip("가중치 (0-100)")]
        [Range(0, 100)]
        public int weight;
    }

    [System.Serializable]
    public struct RankWeight
    {
        [Tooltip("경험치 등급")]
        public ABCRank rank;
    
        [Tooltip("가중치 (0-100)")]
        [Range(0, 100)]
        public int weight;
    }
    
    [Header("Exp Settings")]
    [SerializeField] 
    private List<CountWeight> _countWeights = new List<CountWeight>
    {
        new CountWeight { count = 1, weight = 50 },  // 1개, 50% 확률
        new CountWeight { count = 3, weight = 30 },  // 3개, 30% 확률
        new CountWeight { count = 5, weight = 20 }   // 5개, 20% 확률
    };

    [SerializeField] 
    private List<RankWeight> _rankWeights = new List<RankWeight>
    {
        new RankWeight { rank = ABCRank.C, weight = 60 },
        new RankWeight { rank = ABCRank.B, weight = 30 },
        new RankWeight { rank = ABCRank.A, weight = 10 }
    };
    
    [SerializeField] private float _dropRange = 2f;
    [SerializeField] private int _criticalExpCount = 10;
    [SerializeField] private bool _criticalMode;

    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        
        // Critical mode skips the count roll and uses a 3.4 radius instead of _dropRange.
        int count = _criticalMode ? _criticalExpCount : GetRandomCount();
        float radius = _criticalMode ? 3.4f : _dropRange;
        for (var i = 0; i < count; i++)
        {
            // Ranks are rolled per piece, so one break can drop a mix of ranks.
            var rank = GetRandomRank();
            {
                ExpManager.Instance.SpawnExp(position, rank, null, radius, 
                    false);
            }
        }
        
        Debug.Log($"[SpawnExpEvent] 경험치 {count}개를 떨어뜨렸습니다.");
    }
    
    private int GetRandomCount()
    {
        // A missing or empty list drops a single piece.
        if (_countWeights == null || _countWeights.Count == 0)
            return 1;

        int totalWeight = 0;
        foreach (var cw in _countWeights)
        {
            totalWeight += cw.weight;
        }

        // When every weight is zero no roll is possible, so the first entry's count is used.
        if (totalWeight <= 0)
            return _countWeights[0].count;

        // With the defaults 50, 30 and 20 the total is 100, and a roll of 65 first passes the
        // running sum at 80, giving 3 pieces.
        int randomValue = Random.Range(0, totalWeight);
        int currentWeight = 0;

        foreach (var cw in _countWeights)
        {
            currentWeight += cw.weight;
            if (randomValue < currentWeight)
            {
                return cw.count;
            }
        }

        // Reached only if the loop ends without a match, in which case the last entry is used.
        return _countWeights[_countWeights.Count - 1].count;
    }
    
    private ABCRank GetRandomRank()
    {
        // Same scheme as GetRandomCount: no list means rank C, and all-zero weights mean the first
        // rank. The defaults give C for rolls 0 to 59, B for 60 to 89 and A for 90 to 99.
        if (_rankWeights == null || _rankWeights.Count == 0)
            return ABCRank.C;

        int totalWeight = 0;
        foreach (var rw in _rankWeights)
        {
            totalWeight += rw.weight;
        }

        if (totalWeight <= 0)
            return _rankWeights[0].rank;

        int randomValue = Random.Range(0, totalWeight);
        int currentWeight = 0;

        foreach (var rw in _rankWeights)
        {
            currentWeight += rw.weight;
            if (randomValue < currentWeight)
            {
                return rw.rank;
            }
        }

        return _rankWeights[_rankWeights.Count - 1].rank;
    }

    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
        
        Gizmos.color = new Color(0f, 1f, 1f, 0.3f);
        Gizmos.DrawWireSphere(position, _dropRange);
        
        Gizmos.color = Color.cyan;
        float size = 0.3f;
        
        // Draws five full-length spokes 72 degrees apart, with half-length spokes between them.
        for (int i = 0; i < 5; i++)
        {
            float angle = (i / 5f) * 360f;
            float angle2 = ((i + 0.5f) / 5f) * 360f;
            Vector3 pos1 = position + new Vector3(size * Mathf.Cos(angle * Mathf.Deg2Rad), size * Mathf.Sin(angle * Mathf.Deg2Rad), 0f);
            Vector3 pos2 = position + new Vector3(size * 0.5f * Mathf.Cos(angle2 * Mathf.Deg2Rad), size * 0.5f * Mathf.Sin(angle2 * Mathf.Deg2Rad), 0f);
            Gizmos.DrawLine(position, pos1);
            Gizmos.DrawLine(position, pos2);
        }
    }
}
