/*
 * Shows one label per trait tag, cloning a hidden template as needed and reusing the clones on
 * later calls. One SetTags overload shows the flags it is given. When it is also given a holder,
 * it subscribes to that holder's add and remove events so RefreshPulses can re-check the pulses.
 * The other overload counts tags over a list of traits and orders the labels by frequency.
 */
using System.Collections.Generic;
using ZLinq;
using Data.Traits;
using UnityEngine;
using Traits;
using CyvaVan.Data;
using Trait = Traits.Trait;

/// <summary>
/// 특성 태그 처리 클래스
/// </summary>
public class TraitTagContainer : MonoBehaviour
{
    /// <summary>
    /// Template label; it stays inactive and is cloned under this transform whenever no reusable
    /// element is available.
    /// </summary>
    [SerializeField] private TagElement tagText;
    private List<TagElement> _tagElements = new();
    
    private TraitHolder _currentHolder;
    /// <summary>
    /// When true, a tag pulses if any counted permanent trait has it; when false, the tag must also
    /// appear on a temporary trait.
    /// </summary>
    private bool _permanentOnly;

    private void Awake()
    {
        tagText.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        UnsubscribeHolder();
    }

    /// <summary>
    /// Subscribes the holder passed in rather than _currentHolder, so SetTags assigns the field
    /// first; a null holder leaves nothing subscribed.
    /// </summary>
    private void SubscribeHolder(TraitHolder holder)
    {
        if (holder == null)
        {
            return;
        }
        holder.OnTraitAddedEvent += OnHolderTraitChanged;
        holder.OnTraitRemovedEvent += OnHolderTraitChanged;
    }

    /// <summary>
    /// SetTags calls this before overwriting _currentHolder, so the old holder stops triggering
    /// RefreshPulses.
    /// </summary>
    private void UnsubscribeHolder()
    {
        if (_currentHolder == null)
        {
            return;
        }
        _currentHolder.OnTraitAddedEvent -= OnHolderTraitChanged;
        _currentHolder.OnTraitRemovedEvent -= OnHolderTraitChanged;
    }

    private void OnHolderTraitChanged(Trait _)
    {
        RefreshPulses();
    }

    /// <summary>
    /// Recomputes the same flags as SetTags and updates pulses on the labels already shown, without
    /// rebuilding them.
    /// </summary>
    private void RefreshPulses()
    {
        if (_currentHolder == null)
        {
            return;
        }

        var permanentTags = TraitTag.None;
        var temporaryTags = TraitTag.None;
        foreach (var trait in _currentHolder.PermanentTraits)
        {
            // Traits being upgraded and Instant-rank traits add nothing to the permanent flags.
            if (_currentHolder.UpgradingTraitIds.Contains(trait.Data.Id) || trait.Data.Rank == Data.Rank.Instant)
            {
                continue;
            }
            permanentTags |= trait.Data.Tag;
        }
        foreach (var trait in _currentHolder.TemporaryTraits)
        {
            temporaryTags |= trait.Data.Tag;
        }

        foreach (var element in _tagElements)
        {
            if (!element || element.IsEmpty())
            {
                continue;
            }
            if (!element.TryGetCurrentTag(out var tag))
            {
                continue;
            }

            // Example: a tag found on a counted permanent trait but on no temporary trait pulses
            // only when _permanentOnly is true.
            var shouldPulse = _permanentOnly ? permanentTags.HasFlag(tag) : permanentTags.HasFlag(tag) && temporaryTags.HasFlag(tag);
            element.SetPulse(shouldPulse);
        }
    }

    private void EraseTags()
    {
        foreach (var element in _tagElements)
        {
            if (element)
            {
                element.Erase();
            }
        }
    }

    /// <summary>
    /// Shows every non-None flag set in traitTag, each on the first empty element or on a new
    /// clone; with no holder, nothing pulses.
    /// </summary>
    public void SetTags(TraitTag traitTag, TraitHolder holder = null, bool permanentOnly = false)
    {
        EraseTags();

        UnsubscribeHolder();
        _currentHolder = holder;
        _permanentOnly = permanentOnly;
        SubscribeHolder(holder);

        // 영구/일시 태그 플래그 계산
        var permanentTagsFlag = TraitTag.None;
        var temporaryTagsFlag = TraitTag.None;
        if (holder != null)
        {
            foreach (var trait in holder.PermanentTraits)
            {
                if (holder.UpgradingTraitIds.Contains(trait.Data.Id) || trait.Data.Rank == Data.Rank.Instant)
                {
                    continue;
                }
                permanentTagsFlag |= trait.Data.Tag;
            }
            foreach (var trait in holder.TemporaryTraits)
            {
                temporaryTagsFlag |= trait.Data.Tag;
            }
        }

        var tagsToShow = new List<TraitTag>();
        // Splits the combined value into single flags, so a traitTag with two flags set yields two
        // labels, in the order Enum.GetValues returns them.
        foreach (TraitTag tagValue in System.Enum.GetValues(typeof(TraitTag)))
        {
            if (tagValue == TraitTag.None)
            {
                continue;
            }
            if (traitTag.HasFlag(tagValue))
            {
                tagsToShow.Add(tagValue);
            }
        }

        foreach (var traitTagEnum in tagsToShow)
        {
            var tagElement = _tagElements.Find(x => x.IsEmpty());
            if (tagElement == null)
            {
                tagElement = Instantiate(tagText, transform);
                tagElement.gameObject.SetActive(true);
                _tagElements.Add(tagElement);
            }

            var key = $"TraitTag_{traitTagEnum}";
            // Display data is looked up under TraitTag_ followed by the flag's name; a missing
            // entry is logged and that tag is skipped, with the element left as it is.
            if (!Database.TrySearch<TraitTagData>(key, out var traitTagData))
            {
                Debug.LogError($"TraitTagData not found for tag: {traitTagEnum}");
                continue;
            }

            tagElement.SetText(traitTagData, traitTagEnum);
            var shouldPulse = holder != null && (permanentOnly ? permanentTagsFlag.HasFlag(traitTagEnum) : permanentTagsFlag.HasFlag(traitTagEnum) && temporaryTagsFlag.HasFlag(traitTagEnum));
            tagElement.SetPulse(shouldPulse);
        }
    }

    /// <summary>
    /// Counts how many of the given traits carry each flag, then shows the flags from most to least
    /// frequent and pulses those shared by two or more traits.
    /// </summary>
    public void SetTags(List<Trait> traits)
    {
        EraseTags();

        var tagCounter = new Dictionary<TraitTag, int>();
        foreach (var trait in traits)
        {
            if (trait.Data.Tag == TraitTag.None)
            {
                continue;
            }

            foreach (TraitTag tag in System.Enum.GetValues(typeof(TraitTag)))
            {
                if (tag == TraitTag.None)
                {
                    continue;
                }

                if (trait.Data.Tag.HasFlag(tag))
                {
                    if (tagCounter.ContainsKey(tag))
                    {
                        ++tagCounter[tag];
                    }
                    else
                    {
                        tagCounter[tag] = 1;
                    }
                }
            }
        }

        // Example: traits tagged X, X|Y and Z give X=2, Y=1 and Z=1, so X is listed first and is
        // the only one that pulses.
        var sortedTags = tagCounter.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key).ToList();
        for (var i = 0; i < sortedTags.Count; i++)
        {
            var traitTagEnum = sortedTags[i];
            TagElement tagElement;
            // Elements are reused by position rather than by emptiness: existing ones are
            // reactivated and only the shortfall is cloned.
            if (i < _tagElements.Count)
            {
                tagElement = _tagElements[i];
                tagElement.gameObject.SetActive(true);
            }
            else
            {
                tagElement = Instantiate(tagText, transform);
                tagElement.gameObject.SetActive(true);
                _tagElements.Add(tagElement);
            }

            var key = $"TraitTag_{traitTagEnum}";
            if (!Database.TrySearch<TraitTagData>(key, out var traitTagData))
            {
                Debug.LogError($"TraitTagData not found for tag: {traitTagEnum}");
                continue;
            }

            tagElement.SetText(traitTagData, traitTagEnum);
            tagElement.SetPulse(tagCounter[traitTagEnum] >= 2);
        }
    }
}
