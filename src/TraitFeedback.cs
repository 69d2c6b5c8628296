/*
 * Shows a floating icon above the player when its trait holder reports a client-side activation.
 * Each event takes a pooled item right away and queues it, and Update starts at most one queued
 * item per frame.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using Traits;
using UnityEngine;

public class TraitFeedback : MonoBehaviour
{
    readonly Queue<TraitFeedbackItem> _feedbackQueue = new();

    [SerializeField] private Player entity;
    [SerializeField] private TraitFeedbackItem traitFeedbackItemPrefab;

    bool _isRunning;

    void Start()
    {
        entity.TraitHolder.OnClientTraitActivated += OnClientTraitActivated;

        _feedbackQueue.Clear();
    }

    TraitFeedbackItem CreateFeedbackItem(Trait trait, TraitFeedbackType type)
    {
        var entityTransform = entity.transform;
        var item = PoolManager.Get(traitFeedbackItemPrefab, entityTransform.position, Quaternion.identity);
        item.SetTrait(trait, type);
        return item;
    }

    private void OnClientTraitActivated(Trait trait)
    {
        // An activation that arrives while an item is still queued is dropped, so the queue holds
        // at most one item.
        if (_feedbackQueue.Count > 0) return;
        _feedbackQueue.Enqueue(CreateFeedbackItem(trait, TraitFeedbackType.Activated));
    }

    private void Update()
    {
        ProcessQueue();
    }

    private void ProcessQueue()
    {
        if (_isRunning) return;
        if (_feedbackQueue.Count == 0) return;
        _isRunning = true;
        var feedbackItem = _feedbackQueue.Dequeue();
        try
        {
            // The animation is started without awaiting it, so the item runs and then returns
            // itself to the pool on its own.
            UniTask.Create(() => feedbackItem.Animate());
        }
        catch (OperationCanceledException)
        {
        }

        _isRunning = false;
    }


    private void OnDestroy()
    {
        entity.TraitHolder.OnClientTraitActivated -= OnClientTraitActivated;

        _feedbackQueue.Clear();
    }
}
