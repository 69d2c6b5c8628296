using System;
using Mirror;
using UnityEngine;

/// <summary>
/// The wizard boss that marks the floor with magic circles. Its skills pick the spot, size and
/// duration; the id picks the circle's look.
/// </summary>
public class SpawnWizard : BossBase
{
    [Serializable]
    public struct MagicJeanLook
    {
        public Sprite Sprite;
        public Color Color;
    }

    [SerializeField] private MagicJean _magicJeanPrefab;
    [SerializeField] private MagicJeanLook[] _magicJeanLooks = Array.Empty<MagicJeanLook>();

    public void SpawnMagicJean(Vector2 position, float size, float time, uint lookId)
    {
        if (!NetworkServer.active) return;
        RpcSpawnMagicJean(position, size, time, lookId);
    }

    [ClientRpc]
    private void RpcSpawnMagicJean(Vector2 position, float size, float time, uint lookId)
    {
        var magicJean = PoolManager.Get(_magicJeanPrefab, position, Quaternion.identity);
        magicJean.transform.localScale = Vector3.one * size;
        if (lookId < _magicJeanLooks.Length)
        {
            magicJean.SetSprite(_magicJeanLooks[lookId].Sprite);
            magicJean.SetColor(_magicJeanLooks[lookId].Color);
        }
        magicJean.DisableTimmer(time);
    }
}
