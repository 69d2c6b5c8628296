/*
 * Extension methods that pass a trait's activation and deactivation requests to its owner. The
 * plain variants act only when the trait's player is owned by this client. The Server variants act
 * only while a server is running. The float overloads pass a deactivation delay and start the
 * owner's async call without awaiting it. Deactivation first checks that the trait and its owner
 * still exist.
 */
using Cysharp.Threading.Tasks;

namespace Traits
{
    public static class TraitExtension
    {
        public static void TriggerActivateTrait(this Trait trait, bool isLasting = false)
        {
            // Player owned by another client: the call does nothing here.
            if (trait.Player && trait.Player.isOwned)
                trait.Owner.TriggerActivateTrait(trait, isLasting);
        }

        public static void TriggerActivateTrait(this Trait trait, float deactivateDelay)
        {
            if (trait.Player && trait.Player.isOwned)
                trait.Owner.TriggerActivateTrait(trait, deactivateDelay).Forget();
        }

        public static void TriggerDeactivateTrait(this Trait trait)
        {
            // Unity's bool check also catches a destroyed trait, not only null.
            if (!trait)
                return;

            if (!trait.Owner)
                return;

            if (trait.Player && trait.Player.isOwned)
                trait.Owner.TriggerDeactivateTrait(trait);
        }

        [Mirror.ServerCallback]
        public static void TriggerActivateTraitServer(this Trait trait, bool isLasting = false)
        {
            // Early return when no server is running, so a plain client calling this does nothing.
            if (!Mirror.NetworkServer.active)
                return;

            // The trait's owner must exist; a trait without one is ignored.
            if (Mirror.NetworkServer.active && trait.Owner)
                trait.Owner.TriggerActivateTrait(trait, isLasting);
        }

        [Mirror.ServerCallback]
        public static void TriggerActivateTraitServer(this Trait trait, float deactivateDelay)
        {
            if (!Mirror.NetworkServer.active)
                return;

            if (Mirror.NetworkServer.active && trait.Owner)
                trait.Owner.TriggerActivateTrait(trait, deactivateDelay).Forget();
        }

        [Mirror.ServerCallback]
        public static void TriggerDeactivateTraitServer(this Trait trait)
        {
            if (!Mirror.NetworkServer.active)
                return;

            // A destroyed or missing trait, or one without an owner, is ignored before the owner
            // is called.
            if (!trait)
                return;

            if (!trait.Owner)
                return;

            if (Mirror.NetworkServer.active)
                trait.Owner.TriggerDeactivateTrait(trait);
        }
    }
}
