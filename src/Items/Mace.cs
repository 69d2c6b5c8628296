/*
 * Handles a mace that hangs on a rope-physics chain and is pulled from a pool under the player's
 * shell transform at Equip. A swing pushes the chain's last segment sideways. Extra hands added
 * through IAddableDirectionWeapon each get one hologram mace, tracked in _hologramMacePhysics and
 * released along with the main mace. Rendering toggles, camera lerp settings and the mirror flag
 * are applied while the mace is equipped and restored in UnEquip.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Util;
using ZLinq;
using Mirror;
using UnityEngine;


namespace Items
{
  public class Mace : NetworkWeapon, IAddableDirectionWeapon
  {
    /// <summary>
    /// Pairs each extra hand with the hologram mace spawned for it, so the right instance can be
    /// found and released when that hand is removed.
    /// </summary>
    private struct HologramMaceInfo
    {
      public HologramHandController HandController;
      public MacePhysics HologramMace;
    }

    private MacePhysics _macePhysics = null;
    private List<HologramMaceInfo> _hologramMacePhysics = new List<HologramMaceInfo>();
    /// <summary>
    /// Index of the rope segment treated as the mace head. The chain direction runs from segment 0
    /// to this segment, and the swing force is applied here.
    /// </summary>
    private const int LastMaceIndex = 7;

    /// <summary>
    /// These are static, so every mace instance shares them. Equip reassigns them from the virtual
    /// paths below, which lets a subclass point them at other prefabs.
    /// </summary>
    protected static LazyResource<MacePhysics> MacePrefab = new("Prefab/Mace/MacePhysics");
    protected static LazyResource<MacePhysics> MaceHologramPrefab = new("Prefab/Mace/HologramMacePhysics");

    protected virtual string MacePrefabPath => "Prefab/Mace/MacePhysics";

    protected virtual string MaceHologramPrefabPath => "Prefab/Mace/HologramMacePhysics";
    public event Action OnAttackDirection;

    public override void OnAttackStart()
    {
      if (_macePhysics == null || Player == null || PlayerAttack == null)
        return;

      Transform firstTransform = _macePhysics.RopePhysics.GetSegmentTransform(0);
      if (firstTransform == null)
        return;

      Transform lastTransform = _macePhysics.RopePhysics.GetSegmentTransform(LastMaceIndex);
      if (lastTransform == null)
        return;

      // Rotating the chain direction by 90° in the XY plane gives the sideways push. A forward of
      // (1,0,0) gives (0,1,0), so the head receives a force of (0,20,0).
      Vector3 forwardDirection = (lastTransform.position - firstTransform.position).normalized;
      Vector3 rightDirection = new Vector3(-forwardDirection.y, forwardDirection.x, 0f);

      Debug.DrawLine(firstTransform.position, lastTransform.position, Color.white, 1);
      Debug.DrawLine(lastTransform.position, lastTransform.position + rightDirection, Color.red, 1);

      _macePhysics.RopePhysics.AddForce(LastMaceIndex, rightDirection * 20f);
    }

    public override void Equip()
    {
      base.Equip();

      // Rebuilding the lazy resources here, before AddMace reads MacePrefab.Value, makes the
      // spawned prefab match this instance's path overrides.
      MacePrefab = new LazyResource<MacePhysics>(MacePrefabPath);
      MaceHologramPrefab = new LazyResource<MacePhysics>(MaceHologramPrefabPath);

      if (Player == null || PlayerAttack == null)
        return;
      PlayerAttack.shellTransform.localPosition = new Vector3(0, 0.8f, 0);
      Player.Watching.IgnoreParentMirrorByCenterScale = true;
      AddMace();
    }

    private void AddMace()
    {
      // Parented to shellTransform, which Equip has just moved to (0, 0.8, 0), so the chain starts
      // from that point.
      _macePhysics = PoolManager.Get(MacePrefab.Value, PlayerAttack.shellTransform);
      _macePhysics.GetComponent<SpriteAuraCopier>().SetTargetAura(Player.WeaponEffectHandler.WeaponSpriteAura);
      _macePhysics.GetComponent<WeaponMaterialStateCopier>().SetTargetWeaponHandler(Player.WeaponHandler);
      _macePhysics.Initialize(Player);
    }

    private void RemoveMace()
    {
      if (_macePhysics != null)
      {
        PoolManager.Release<GameObject>(_macePhysics.gameObject);
        _macePhysics = null;
      }

      // Holograms are released together with the main mace. The list is then cleared so that stale
      // entries are not released a second time.
      foreach (var hologramMacePhysic in _hologramMacePhysics)
      {
        PoolManager.Release<GameObject>(hologramMacePhysic.HologramMace.gameObject);
      }

      _hologramMacePhysics.Clear();
    }

    public override void OnUpdate()
    {
      base.OnUpdate();

      if (Player != null && Player.isOwned)
      {
        // Only the owning client changes its own camera tracking to a lerp of 6. UnEquip puts it
        // back to 1 with the Nomal type.
        Player.Watching.SetLerpTime(6, PlayerWatching.WatchingType.Lerp);
      }
    }

    public void SetActiveMacePhysics(bool isActive)
    {
      if (_macePhysics != null)
      {
        // Toggles only the main mace. OnWeaponSpriteRenderingOrNot also toggles the holograms and
        // the mirror flag.
        _macePhysics.gameObject.SetActive(isActive);
      }
    }

    public override void OnWeaponSpriteRenderingOrNot(bool isRendering)
    {
      base.OnWeaponSpriteRenderingOrNot(isRendering);
      _macePhysics?.gameObject.SetActive(isRendering);

      foreach (var hologramMacePhysic in _hologramMacePhysics)
      {
        hologramMacePhysic.HologramMace.gameObject.SetActive(isRendering);
      }

      if (Player != null)
      {
        Player.Watching.IgnoreParentMirrorByCenterScale = isRendering;
      }
    }

    public override void UnEquip()
    {
      base.UnEquip();
      RemoveMace();

      Player?.Watching.SetLerpTime(1, PlayerWatching.WatchingType.Nomal);

      if (Player != null)
      {
        Player.Watching.IgnoreParentMirrorByCenterScale = false;
      }
    }

    public void AdditionalAttack(float angle)
    {
    }

    public void OnAddDirection(HologramHandController hologramHandController)
    {
      // With no main mace, holograms have nothing to follow. Any that are left are released, and
      // no new one is created.
      if (_macePhysics == null)
      {
        if (_hologramMacePhysics.Count > 0)
        {
          foreach (var h in _hologramMacePhysics)
          {
            PoolManager.Release<GameObject>(h.HologramMace.gameObject);
          }

          _hologramMacePhysics.Clear();
        }
        return;
      }

      // The duplicate check means a hand that is reported twice still gets only one hologram.
      if (!_hologramMacePhysics.AsValueEnumerable().Any(h => h.HandController == hologramHandController))
      {
        var holoMace = PoolManager.Get(MaceHologramPrefab.Value, hologramHandController.SellTransform);
        holoMace.Initialize(Player);
        _hologramMacePhysics.Add(new HologramMaceInfo
        {
          HandController = hologramHandController,
          HologramMace = holoMace
        });
        // A new hologram starts in the main mace's current active state, so it stays hidden if the
        // weapon sprite is not rendering.
        holoMace.gameObject.SetActive(_macePhysics.gameObject.activeSelf);
      }
    }

    public void OnRemoveDirection(HologramHandController hologramHandController)
    {
      int index = _hologramMacePhysics.FindIndex(h => h.HandController == hologramHandController);
      // FindIndex returns -1 for an unknown hand, so removing a hand that never had a hologram
      // does nothing.
      if (index >= 0 && index < _hologramMacePhysics.Count)
      {
        PoolManager.Release<GameObject>(_hologramMacePhysics[index].HologramMace.gameObject);
        _hologramMacePhysics.RemoveAt(index);
      }
    }
  }
}
