using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using ZLinq;

/// <summary>
/// Afterimage variant that gives each copy its own root-level sorting group under a main group,
/// ordered by the highest enabled group in a list.
/// </summary>
public class SpriteRendererAfterimageYOrdered : SpriteRendererAfterimage
{
    [SerializeField] private List<SortingGroup> _sortingGroups;

    [SerializeField] private SortingGroup _mainSortingGroup;

    public override void CreateAfterimage()
    {
        var afterimage = new GameObject("Sprite", typeof(SpriteRenderer));
        var sr = afterimage.GetComponent<SpriteRenderer>();
        var sg = afterimage.AddComponent<SortingGroup>();
        sg.sortAtRoot = true;
        // Disabled groups count as 0, and the copy's group is turned off when the maximum is 0.
        var maxSortingOrder = _sortingGroups.AsValueEnumerable().Max(x => x.enabled ? x.sortingOrder : 0);
        sg.sortingOrder = maxSortingOrder;
        sg.enabled = sg.sortingOrder != 0;

        sr.sprite = SpriteRenderer.sprite;
        sr.color = AfterimageColor.Evaluate(0);
        sr.sortingOrder = SpriteRenderer.sortingOrder;
        // World position is set after parenting, and copies are not tracked, so OnDespawned does
        // not remove them.
        afterimage.transform.SetParent(_mainSortingGroup.transform);
        afterimage.transform.position = transform.position;
        Fade(afterimage, sr, AfterimageDuration).Forget();
    }
}
