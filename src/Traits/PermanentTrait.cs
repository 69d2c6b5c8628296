/*
 * Trait whose effect is applied once, when the trait holder reports this trait as Permanent. That
 * can happen right away on apply or later through OnTraitUpdated. The server hook runs before the
 * client hook. Removal detaches the listener and reverses the effect only if it was applied.
 */
using Mirror;
using UnityEngine;

namespace Traits
{
    public class PermanentTrait : Trait
    {
        private bool _isApplied;

        /// <summary>
        /// Empty override, so nothing runs at the server apply step; server work happens in
        /// OnCmdPermanentApply.
        /// </summary>
        protected override void OnCmdApply()
        {
        }

        protected override void OnRpcApply()
        {
            // Covers a trait that is already Permanent when applied, since no update event may
            // follow.
            if (TraitType == TraitType.Permanent)
                OnPlayerTraitUpdated(this, TraitType.Permanent);

            Player.TraitHolder.OnTraitUpdated += OnPlayerTraitUpdated;
        }

        private void OnPlayerTraitUpdated(Trait trait, TraitType type)
        {
            if (trait != this || type != TraitType.Permanent)
                return;

            // Both the direct call and later update events land here; the flag keeps the effect
            // from running twice.
            if (_isApplied)
                return;

            _isApplied = true;

            // On a host both hooks run, server first.
            if (NetworkServer.active)
                OnCmdPermanentApply();

            OnRpcPermanentApply();
        }

        protected virtual void OnCmdPermanentApply()
        {
        }

        protected virtual void OnRpcPermanentApply()
        {
        }

        protected virtual void OnCmdPermanentRemove()
        {
        }

        protected virtual void OnRpcPermanentRemove()
        {
        }

        /// <summary>
        /// Sealed so subclasses reverse effects through the permanent remove hooks, which run only
        /// if the apply hooks did.
        /// </summary>
        protected sealed override void OnRpcRemove()
        {
            // Without a player or trait holder there is nothing to detach, and the remove hooks
            // are skipped too.
            if (Player == null || Player.TraitHolder == null)
                return;

            Player.TraitHolder.OnTraitUpdated -= OnPlayerTraitUpdated;

            if (!_isApplied)
                return;

            if (NetworkServer.active)
                OnCmdPermanentRemove();

            OnRpcPermanentRemove();
        }
    }
}
