/*
 * Turns the owner's kicks into shoe throws. On apply every client subscribes to kick events, and
 * the server takes a shoe from the network pool and sends it to all clients by RPC, where it gets
 * its slipper data, dummy owner and bullet callback. Each kick by the local owner fires the shoe
 * from the toe, harder when certain other traits are held, plus extra directions for the flick
 * traits. Every bullet created is passed on to bullet-modifying traits the owner has, and removal
 * unsubscribes, unequips and, on the server, returns the shoe to the pool.
 */
using Data.Weapons;
using Items;
using Mirror;
using CyvaVan.Util;
using CyvaVan.Data;

namespace Traits
{
    public class ShoeThrowing : Trait
    {
        /// <summary>
        /// Loaded from the Network/Shoe resource path on first Value access.
        /// </summary>
        private readonly LazyResource<UnityEngine.GameObject> _shoe = new("Network/Shoe");
        
        private Shoe _weapon;

        protected override void OnRpcApply()
        {
            Player.Kick.OnKickToeEvent += OnKick;

            if (NetworkServer.active)
            {
                var networkWeapon = NetworkPoolManager.Get(_shoe.Value).GetComponent<NetworkWeapon>();
                RpcSetWeapon(networkWeapon);
            }
        }
        [ClientRpc]
        private void RpcSetWeapon(NetworkWeapon weapon)
        {
            // Uses Unity's object test, so a destroyed player makes the RPC do nothing.
            if (Player == false) return;
            
            _weapon = weapon as Shoe;
            
            _weapon.Data = Database.Search<Weapon>("Item_Slipper");
            _weapon.SetPlayerForDummy(Player);
            _weapon.OnBulletCreated += OnBulletCreated;
        }
        [ClientRpc]
        private void RpcUnEqupit()
        {
            if (_weapon != null)
                _weapon.SetPlayerForDummy(null);
            _weapon = null;
        }

        private void OnKick(UnityEngine.Vector3 toePos)
        {
            if (Owner.isLocalPlayer == false) return;

            var toePosition = (UnityEngine.Vector2)toePos;
            // Direction from body centre to toe scaled to length 5 with its vertical part then
            // dropped, so a toe directly to the right aims (5, 0) ahead and a raised toe aims
            // shorter.
            var inertiaDirection = ((toePosition - Player.CenterPos).normalized) * 5f;
            inertiaDirection.y = 0f;

            var isTraitSparta = Owner.IsHaveTrait("Trait_ThisIsSparta", true);
            var isTraitDragonKick = Owner.IsHaveTrait("Trait_DragonKick", true);

            // Both traits give 3.5 harder shots at 5x damage, exactly one gives 2 and 2.5x, and
            // neither leaves the shoe settings as they are.
            if (isTraitSparta && isTraitDragonKick)
            {
                _weapon.ShotHarder(3.5f);
                _weapon.SetDamageMultiplier(5f);
            }
            else if ((isTraitSparta || isTraitDragonKick))
            {
                _weapon.ShotHarder(2f);
                _weapon.SetDamageMultiplier(2.5f);
            }

            _weapon.ChangeShotPos(toePosition, toePosition + inertiaDirection);
            _weapon.Shot();
            
            this.TriggerActivateTrait();

            // The forward shot above runs for the local owner; the flick shots below fire only
            // when this client owns the player.
            if (Player.isOwned == false) return;
            
            if (Owner.IsHaveTrait("Trait_FlickShot", true))
            {
                // Starts 0.4 units behind the body centre and aims by the reversed forward vector.
                var backPosition = Player.CenterPos + -inertiaDirection.normalized * 0.4f;
                _weapon.ChangeShotPos(backPosition, backPosition + -inertiaDirection);
                _weapon.Shot();
            }

            if (Owner.IsHaveTrait("Trait_FlickShot2", true))
            {
                // A vertical pair: one shot from 0.8 above centre aimed 5 units up, one from 0.5
                // below aimed 5 units down.
                var topPosition = Player.CenterPos + new UnityEngine.Vector2(0, 0.8f);
                var downPosition = Player.CenterPos + new UnityEngine.Vector2(0, -0.5f);

                _weapon.ChangeShotPos(topPosition, topPosition + new UnityEngine.Vector2(0f, 5f));
                _weapon.Shot();

                _weapon.ChangeShotPos(downPosition, downPosition + new UnityEngine.Vector2(0f, -5f));
                _weapon.Shot();
            }
        }
        /// <summary>
        /// Passes each bullet to Storm, Breaking and PenetratingShot2, in that order, for each one
        /// the owner has.
        /// </summary>
        private void OnBulletCreated(Bullet bullet)
        {
            if (Owner.TryGetTrait(out Storm storm))
            {
                storm.OnBulletCreated(bullet);
            }
            
            if (Owner.TryGetTrait(out Breaking breaking))
            {
                breaking.OnBulletCreated(bullet);
            }

            if (Owner.TryGetTrait(out PenetratingShot2 penetratingShot))
            {
                penetratingShot.OnBulletCreated(bullet);
            }
        }

        protected override void OnRpcRemove()
        {
            Player.Kick.OnKickToeEvent -= OnKick;

            // Covers a shoe that was never set or was already destroyed.
            if (!_weapon) return;
            _weapon.OnBulletCreated -= OnBulletCreated;
            
            _weapon.UnEquip();

            // Clients and a destroyed trait stop here; only the server sends the RPC and returns
            // the shoe to the pool.
            if (NetworkServer.active == false || !this) return;
            RpcUnEqupit();
            NetworkPoolManager.Release(_weapon);
        }
    }
}
