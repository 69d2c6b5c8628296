/*
 * While enabled, draws a pooled rope from this bag's can anchor to the player's magazine
 * transform, and returns the rope to the pool on disable.
 */
using CyvaVan.Util;
using UnityEngine;

public class OilCanBag : VisualObject
{
    [SerializeField]
    private Transform _canStartPos;
    private Rope _rope;

    private static LazyResource<Rope> _ropePrefab = new LazyResource<Rope>("Prefab/FlameThrowerRope");

    void OnEnable()
    {
        _rope = PoolManager.Get<Rope>(_ropePrefab.Value, Player.transform);
        _rope.gameObject.name = "OilRope";
        _rope.Length = 0.7f;
        // Calling Update directly places both rope ends now rather than on the next frame.
        Update();
    }

    void Update()
    {
        if (_rope != null)
        {
            // Z is forced to 0 so both ends share one plane.
            _rope.FirstTransform.position = new Vector3(_canStartPos.position.x, _canStartPos.position.y, 0f);
            _rope.SecondTransform.position = new Vector3(Player.Attack.magTransform.position.x, Player.Attack.magTransform.position.y, 0f);
        }
    }

    void OnDisable()
    {
        if (_rope != null)
        {
            PoolManager.Release(_rope);
            _rope = null;
        }
    }
}
