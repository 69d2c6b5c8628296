/*
 * Pings a target. It optionally logs a localized message keyed by logText and plays a sound at the
 * target. It then takes a Ping marker from the pool, set up with this handle's color, icon,
 * duration and scale and attached to the target.
 */
using CyvaVan.GameLog;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.Serialization;

public class PingHandle : MonoBehaviour
{
    [SerializeField] private string logText = "";
    [SerializeField] private Transform targetTransform;
    [SerializeField] private Color pingColor;
    [SerializeField] private Sprite pingIcon;
    [SerializeField] private float pingScale = 0.15f;
    [SerializeField] private float pingDuration = 6f;

    private readonly LazyAddressable<GameObject> _lazyPing = new("Ping_Prefab");
    
    public void Ping()
    {
        if (logText != "")
            GameLogger.LogLocal(new CyvaVan.Util.Preset.LanguageNetworkString { Key = logText });
        // Played at half volume and unvaried pitch, audible between 0.2 and 40 units.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Hey,
            Position = targetTransform.position,
            Volume = 0.5f,
            IsRandomPitch = false,
            MinDistance = 0.2f,
            MaxDistance = 40
        });
        var ping = PoolManager.Get(_lazyPing.Value).GetComponent<Ping>();
        ping.Initialize(pingColor, pingIcon, pingDuration, pingScale);
        ping.SetTarget(targetTransform);
    }
}
