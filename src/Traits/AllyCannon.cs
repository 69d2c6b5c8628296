/*
 * Lengthens the player's throw range and makes a thrown player explode on landing, all driven by
 * server-side item-holder events. Charging a throw activates the trait and widens the camera.
 * Stopping or despawning deactivates it and restores the camera unless a throw is still charging.
 * Each thrown item gets pickup, attach and remove handlers that end the effect early. A thrown
 * "Item_Player" explodes when it lands, and the trait deactivates half a second later.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using Traits;
using UnityEngine;

namespace Traits
{
public class AllyCannon : Trait
{
  private float MaxThrowRangeMultiplier => Data.Params[0];
  private float ExplosionRange => Data.Params[1];
  
  protected override void OnCmdApply()
  {
    if (!NetworkServer.active)
      return;
    
    // Registered with this trait as its source so OnCmdRemove can take it off with
    // RemoveStatModifierFromSource.
    Player.PlayerStat.MaxThrowRange.AddStatModifier(new StatModifierMultiplicative(this, MaxThrowRangeMultiplier, StatOrderType.Global));
    Player.ItemHolder.OnThrowEvent += OnThrowEvent;
    Player.ItemHolder.OnThrowStartEvent += OnThrowStartEvent;
    Player.ItemHolder.OnThrowStopEvent += OnThrowStopEvent;
    Player.OnEntityDespawn += OnEntityDespawn;
  }

  private void OnEntityDespawn()
  {
    this.TriggerDeactivateTraitServer();
    ResetCameraSize();
  }

  private void OnThrowStopEvent(object sender, ItemEventArgs e)
  {
    this.TriggerDeactivateTraitServer();
    ResetCameraSize();
  }

  private void OnThrowStartEvent(object sender, ItemEventArgs e)
  {
    this.TriggerActivateTraitServer(true);
    SetCameraSize();
  }

  private void SetCameraSize()
  {
    if (Define.CinemachineCamera != null)
    {
      // Adds a fixed 6.4 orthographic size keyed to this trait; ResetCameraSize removes it by the
      // same source.
      Define.CinemachineCamera.OrthographicSizeValue.AddCalculator(
                  new LocalCalculatedValue.Calculator(this, 6.4f, CalculateTypeEnum.Fix, CalculatorOrderType.Direct), 0.9f);
    }
  }

  private void ResetCameraSize()
  {
    var playerThrow = Player.GetComponent<PlayerThrow>();
    // Skipping the reset while charging keeps the wide view if a stop event arrives during a new
    // charge.
    if (Define.CinemachineCamera != null && playerThrow != null && !playerThrow.IsCharging)
    {
        Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this, 0.9f);
    }
  }
  
  private void OnThrowEvent(object sender, ThrowItemEventArgs e)
  {
    if (e.Item == null)
    {
      return;
    }
    this.TriggerActivateTraitServer();

    ThrowPreventaion(e.Item);
    if (e.Item.Data.Id == "Item_Player")
    {
      e.Item.OnGroundedEvent += OnItemGroundedEvent;
    }

    // Removing before adding keeps a single copy of each handler when the same item is thrown
    // again. The delegates compare equal because they share the same method and target.
    void ThrowPreventaion(Item item)
    {
      item.OnPickupEvent -= OnItemPickupEvent;
      item.OnAttachEvent -= OnItemAttachEvent;
      item.OnRemoveEvent -= OnItemRemoveEvent;

      item.OnPickupEvent += OnItemPickupEvent;
      item.OnAttachEvent += OnItemAttachEvent;
      item.OnRemoveEvent += OnItemRemoveEvent;
    }

    // Each of these three events means the item was taken out of flight, so the grounded handler
    // is removed as well and no explosion follows.
    void OnItemPickupEvent(object sender, ItemEventArgs args)
    {
      this.TriggerDeactivateTraitServer();
      args.Item.OnPickupEvent -= OnItemPickupEvent;
      args.Item.OnAttachEvent -= OnItemAttachEvent;
      args.Item.OnRemoveEvent -= OnItemRemoveEvent;
      args.Item.OnGroundedEvent -= OnItemGroundedEvent;
    }

    void OnItemAttachEvent(object sender, ItemEventArgs args)
    {
      this.TriggerDeactivateTraitServer();
      ResetCameraSize();
      args.Item.OnPickupEvent -= OnItemPickupEvent;
      args.Item.OnAttachEvent -= OnItemAttachEvent;
      args.Item.OnRemoveEvent -= OnItemRemoveEvent;
      args.Item.OnGroundedEvent -= OnItemGroundedEvent;
    }

    void OnItemRemoveEvent(object sender, ItemEventArgs args)
    {
      this.TriggerDeactivateTraitServer();
      ResetCameraSize();
      args.Item.OnPickupEvent -= OnItemPickupEvent;
      args.Item.OnAttachEvent -= OnItemAttachEvent;
      args.Item.OnRemoveEvent -= OnItemRemoveEvent;
      args.Item.OnGroundedEvent -= OnItemGroundedEvent;
    }
  }

  private async UniTask DelayAndDeactive(float time)
  {
    await UniTask.Delay(TimeSpan.FromSeconds(time));
    this.TriggerDeactivateTraitServer();
    ResetCameraSize();
  }

  protected override void OnCmdRemove()
  {
    if (!NetworkServer.active)
      return;
    
    Player.PlayerStat.MaxThrowRange.RemoveStatModifierFromSource(this);
    Player.ItemHolder.OnThrowEvent -= OnThrowEvent;
    Player.ItemHolder.OnThrowStartEvent -= OnThrowStartEvent;
    Player.ItemHolder.OnThrowStopEvent -= OnThrowStopEvent;
    Player.OnEntityDespawn -= OnEntityDespawn;
    
  }

  private void OnItemGroundedEvent(object sender, ItemEventArgs e)
  {
    DelayAndDeactive(0.5f).Forget();
    // Damage is ExplosionRange times attack damage: a range of 2 with attack 10 deals 20 damage
    // within a radius of 2.
    NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(Player, e.Item.itemSpriteTransform.position, ExplosionRange * Player.Stat.AttackDamage.Value, ExplosionRange, Player.AttackTargets, TeamType.None);
    e.Item.OnGroundedEvent -= OnItemGroundedEvent;
  }
}
}
