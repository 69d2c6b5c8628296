/*
 * Runs the upgrade altar. On the server, it opens an item-collect session on its OreCollector. In
 * the Tutorial scene the session asks for three ores; otherwise its items come from the
 * NexusUpgradeCost for the next badge level, scaled by CostMultiplier. When the collector ends a
 * session, the server calls BadgeHolder.Upgrade, and UpgradeUI's end event opens the next session
 * while the level is below MaxLevel. _isInitialized lets only one start attempt through per
 * collect cycle. The active camp object follows the badge level, and on each day start a hidden
 * altar comes back for Normal waves.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Floor;
using CyvaVan.Data;
using CyvaVan.Util;
using ItemDetector;
using Mirror;
using Data;
using Data.Waves;
using Items;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Upgrader : NetworkBehaviour, IUnavailable, IPoolDespawn
{
    [SerializeField]
    private ParticleSystem despawnParticle;

    [SerializeField]
    private Transform renderTransform;

    [SerializeField]
    private OreCollector itemCollector;

    [SerializeField]
    private SpriteRenderer shadowImage;
    [SerializeField]
    private GameObject[] campObjects;

    private readonly LazyAddressable<GameObject> _altarSpawnEffect = "ItemSpawnEffect";

    [SerializeField]
    private Vector2[] requireMaterialUIPoses;

    [SerializeField]
    private RectTransform requireMaterialUI;

    /// <summary>
    /// Holds a single callback, so registering again replaces the earlier one; it runs from
    /// OnDestroy.
    /// </summary>
    private Action _unavailableCallback;
    /// <summary>
    /// Set on the first StartCollectSession attempt and cleared when a session ends, so repeated
    /// calls in between return early.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// Assigned in OnEnable, so the most recently enabled Upgrader holds it.
    /// </summary>
    public static Upgrader Instance { get; private set; }

    public Transform RenderTransform => renderTransform;
    public OreCollector ItemCollector => itemCollector;


    public void SetCampObjects()
    {
        // Integer division maps the level to a camp index; for example, InternalLevel 7 with
        // LevelUpInterval 3 gives index 2.
        var index = NetworkSingleton<BadgeHolder>.Instance.InternalLevel /
                    NetworkSingleton<BadgeHolder>.Instance.LevelUpInterval;

        if(index < 0)
        {
            return;
        }

        // Past the last camp object, or at MaxLevel, no camp is shown; without a DayCycleManager
        // the altar also releases itself to the pool.
        if (index >= campObjects.Length || NetworkSingleton<BadgeHolder>.Instance.InternalLevel >= NetworkSingleton<BadgeHolder>.Instance.MaxLevel)
        {
            if (!NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkPoolManager.Release(gameObject);
            }
            return;
        }

        // All camps are hidden first, so only the one for this index stays active.
        foreach (var campObject in campObjects)
        {
            campObject.SetActive(false);
        }
        campObjects[index].SetActive(true);
        // requireMaterialUIPoses needs an entry for every valid camp index.
        requireMaterialUI.anchoredPosition = requireMaterialUIPoses[index];
    }

    private async void Awake()
    {
        // Subscribes before the await, so sessions that end while players are still joining are
        // still handled.
        itemCollector.OnSessionEnded += OnCollectSessionEnded;

        await PlayerManager.WaitForAllPlayersAsync();
        
        SetCampObjects();
    }

    private void OnEnable()
    {
        Instance = this;
    }

    //Client-side
    public override void OnStartClient()
    {
        base.OnStartClient();
        renderTransform.gameObject.SetActive(true);

        // isServer is true here only on a host, which alone starts sessions and listens for the
        // end of an upgrade.
        if (isServer)
        {
            if (!ItemCollector.Session.IsAvailable)
            {
                StartCollectSession();
            }

            NetworkSingleton<UpgradeUI>.Instance.OnUpgradeEnded += OnUpgradeEnded;
        }

        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            // Unsubscribed again in OnDespawned.
            NetworkSingleton<DayCycleManager>.Instance.OnDayStart += OnDayStart;
        }
    }

    private void OnDayStart(int dayValue)
    {
        var waveType = NetworkSingleton<WaveManager>.Instance.GetWaveInfo(dayValue).Data?.Type;

        if (waveType is null)
        {
            Debug.LogError($"Wave type is null for day {dayValue}");
            return;
        }
        
        // A hidden altar comes back only on Normal-wave days, with a spawn effect at its position.
        if(!gameObject.activeInHierarchy && waveType == WaveType.Normal)
        {
            gameObject.SetActive(true);
            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                _altarSpawnEffect.Value,
                transform.position,
                Quaternion.identity);
        }
    }

    private void OnUpgradeEnded()
    {
        // At MaxLevel no further session opens.
        if (NetworkSingleton<BadgeHolder>.Instance.InternalLevel < NetworkSingleton<BadgeHolder>.Instance.MaxLevel)
        {
            StartCollectSession();
        }
    }

    [ClientRpc]
    private void RpcDespawnEffect() => DespawnEffect();

    public void DespawnEffect()
    {
        despawnParticle.Play();
    }

    private void OnCollectSessionEnded(ItemCollectSession session)
    {
        // Only the server upgrades, but every peer that receives the event clears the flag.
        if (NetworkServer.active)
        {
            NetworkSingleton<BadgeHolder>.Instance.Upgrade();
        }
        
        _isInitialized = false;
    }

    [Server]
    public void StartCollectSession()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Upgrader::StartCollectSession()' called when server was not active");
            return;
        }
        

        if (_isInitialized)
        {
            return;
        }
        _isInitialized = true;

        // A session already running is kept, and the flag stays set until that session ends.
        if (itemCollector.Session.IsAvailable)
        {
            return;
        }

        if (SceneManager.GetActiveScene().name == "Tutorial")
        {
            itemCollector.StartSession(new[]
            {
                ItemStack.Create("Item_OreItem", 3),
            });
            return;
        }

        // The cost is keyed by the next level as a string; for example, InternalLevel 4 looks up
        // "5". With no entry, clients play the despawn effect and no session opens.
        if (!Database.TrySearch(
            (NetworkSingleton<BadgeHolder>.Instance.InternalLevel+1).ToString(),
                out NexusUpgradeCost cost))
        {
            RpcDespawnEffect();
            return;
        }

        var items = cost.Items;
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // The cast truncates, so 5 × 1.5 = 7.5 becomes 7; each scaled stack is stored back
            // into the array that cost.Items refers to.
            item.Amount =
                (int)(item.Amount * NetworkSingleton<BadgeHolder>.Instance.CostMultiplier);
            items[i] = item;
        }
        
        itemCollector.StartSession(items);
    }

    public void RegisterUnavailableCallback(Action callback)
    {
        _unavailableCallback = callback;
    }

    private void OnDestroy()
    {
        _unavailableCallback?.Invoke();
    }

    public async UniTask FadeOut(CancellationToken cancellationToken)
    {
        if (shadowImage)
        {
            // The fade is not awaited; it runs alongside the awaited one-second scale, and both
            // ignore Time.timeScale because of SetUpdate(true).
            shadowImage.DOFade(0, 1)
                                    .SetUpdate(true)
                                    .SetEase(Ease.InQuad)
                                    .WithCancellation(cancellationToken);

            await shadowImage.transform.DOScale(Vector3.zero, 1)
                                    .SetUpdate(true)
                                    .SetEase(Ease.InQuad)
                                    .WithCancellation(cancellationToken);
            
            shadowImage.enabled = false;
        }

        foreach (var campObject in campObjects)
        {
            // Skips entries that are unassigned or destroyed.
            if (campObject == null) continue;
            campObject.SetActive(false);
        }
    }

    public void OnDespawned()
    {
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnDayStart -= OnDayStart;
        }
    }
}
