/*
 * Runs registered callbacks on a target in the order they were added, then raises server and
 * client events. Callbacks flagged server-only are skipped when no server is active.
 */
using System;
using System.Collections.Generic;
using Mirror;

public class EventPreProcessor<T> where T : class
{
    private struct PreProcessor
    {
        public Action<T> preProcessor;
        public bool isServerOnly;
    }

    private readonly List<PreProcessor> _eventPreProcessors = new();

    public event Action<T> OnServerProcessed;
    public event Action<T> OnClientProcessed;

    public void AddPreProcessor(Action<T> preProcessor, bool isServerOnly = true)
    {
        _eventPreProcessors.Add(new PreProcessor
        {
            preProcessor = preProcessor,
            isServerOnly = isServerOnly
        });
    }

    public void RemovePreProcessor(Action<T> preProcessor)
    {
        // Removes every entry whose delegate equals the one given, so a callback added twice is
        // removed entirely.
        _eventPreProcessors.RemoveAll(p => p.preProcessor == preProcessor);
    }

    public void Process(T target)
    {
        // The list is enumerated with foreach, so adding or removing callbacks from inside a
        // callback during Process throws.
        foreach (var eventPreProcessor in _eventPreProcessors)
            if (!eventPreProcessor.isServerOnly || NetworkServer.active)
                eventPreProcessor.preProcessor?.Invoke(target);
        // On a host both events fire, server first; on a pure client only OnClientProcessed fires.
        if (NetworkServer.active)
            OnServerProcessed?.Invoke(target);
        OnClientProcessed?.Invoke(target);
    }
}
