/*
 * Base for networked room events that fire at most once per spawn on the server. Each Update on an
 * active server looks up the subclass's trigger kind in a static predicate table; a true result
 * sets the triggered flag and calls OnCmdEventTriggered. OnDespawned clears the flag so that a
 * pooled instance can fire again.
 */
using System;
using System.Collections.Generic;
using Mirror;

namespace Scripts.Room.Event
{
    public abstract class RoomEvent : NetworkBehaviour, IPoolDespawn
    {
        public enum EventTrigger
        {
            None,
            Immediate,
            CompareY
        }

        private bool _isTriggered;

        protected abstract EventTrigger Trigger { get; }

        public override bool Weaved() => true;

        protected virtual void Update()
        {
            // Clients never evaluate triggers; on a host, the server side does.
            if (!NetworkServer.active) return;

            if (EventTriggers[Trigger].Invoke(this))
            {
                _isTriggered = true;
                OnCmdEventTriggered();
            }
        }

        protected abstract void OnCmdEventTriggered();

        public virtual void OnDespawned()
        {
            _isTriggered = false;
        }

        private static readonly Dictionary<EventTrigger, Func<RoomEvent, bool>> EventTriggers = new()
        {
            { EventTrigger.None, _ => false },
            { EventTrigger.Immediate, roomEvent => !roomEvent._isTriggered },
            {
                EventTrigger.CompareY,
                roomEvent =>
                {
                    if (roomEvent._isTriggered) return false;

                    foreach (var playerObjectController in PlayerManager.Players)
                    {
                        // One player at or above the event's height is enough, e.g. a player at y
                        // 5 against an event at y 3 fires it.
                        if (playerObjectController.transform.position.y >= roomEvent.transform.position.y)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }
        };
    }
}
