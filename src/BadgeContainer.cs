/*
 * Shows a grid of badge icons that follows the BadgeHolder network singleton. Once the local
 * player exists, it subscribes to badge-applied events to create one BadgeUI per badge, and to
 * badge-hide events to deactivate that UI and forget it. The _badgeUI map links each badge to its
 * instance so that hide events can find it. GetInfo lets other code pick an Image out of the grid.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Data.Badges;
using R3;
using Scripts.UI;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

[SingletonLifeTime(LifeTime.Scene)]
public class BadgeContainer : MonoSingleton<BadgeContainer>
{
    [SerializeField] private GridLayoutGroup gridLayoutGroup;
    [SerializeField] private BadgeUI badgeUIPrefab;
    [SerializeField] private Image firstBadgeImage;

    private readonly Dictionary<Data.Badges.Badge, BadgeUI> _badgeUI = new();

    /// <summary>
    /// Runs as async void: the prefab is hidden at once, but the subscriptions in Initialize only
    /// start after the local player is available.
    /// </summary>
    protected override async void Awake()
    {
        base.Awake();

        badgeUIPrefab.gameObject.SetActive(false);
        await PlayerManager.WaitForLocalPlayerAsync();

        Initialize();
    }
    
    private void Initialize()
    {
        if (!NetworkSingleton<BadgeHolder>.IsExist)
        {
            return;
        }
        
        // DistinctBy keeps every Id it has seen for the life of the subscription, so a badge whose
        // Id has already passed is never added again, even after it was hidden. This also keeps
        // the Dictionary.Add in AddBadge from seeing the same badge twice.
        NetworkSingleton<BadgeHolder>.Instance.OnBadgeApplied
            .AsObservable()
            .Select(x => x.Data)
            .DistinctBy(x => x.Id)
            .Subscribe(AddBadge)
            .AddTo(this);

        NetworkSingleton<BadgeHolder>.Instance.OnBadgeHide
            .AsObservable()
            .Subscribe(x =>
                {
                    if (!_badgeUI.TryGetValue(x.Data, out var ui))
                    {
                        return;
                    }
                    
                    // The instance is only deactivated, not destroyed.
                    ui.gameObject.SetActive(false);
                    _badgeUI.Remove(x.Data);
                })
            .AddTo(this);
    }

    private void AddBadge(Data.Badges.Badge badge)
    {
        // Unique badges get no grid entry.
        if (badge.IsUnique)
        {
            return;
        }
        
        var ui = Instantiate(badgeUIPrefab, gridLayoutGroup.transform);
        ui.gameObject.SetActive(true);
        ui.Badge = NetworkSingleton<BadgeHolder>.Instance.GetBadge(badge);
        
        if (ui.badgeParticleSystem != null)
        {
            if (!ui.badgeParticleSystem.isPlaying)
            {
                ui.badgeParticleSystem.Play();
            }
        }
        
        ui.Shake();

        _badgeUI.Add(badge, ui);
        
        foreach (var pair in _badgeUI.AsValueEnumerable().OrderByDescending(x => x.Key.IsUnique))
        {
            if (pair.Value != null)
            {
                pair.Value.transform.SetAsLastSibling();
            }
        }
    }

    public Image GetInfo()
    {
        // With exactly one child, the serialized firstBadgeImage is returned. Otherwise the loop
        // overwrites targetImage for every child, so the result is the first Image, inactive ones
        // included, under the last child, or null when the grid has no children.
        if (gridLayoutGroup.transform.childCount == 1)
        {
            return firstBadgeImage;
        }
        
        Image targetImage = null;
        foreach (RectTransform child in gridLayoutGroup.transform)
        {
            targetImage = child.GetComponentInChildren<Image>(true);
        }
        
        return targetImage;
    }
}
