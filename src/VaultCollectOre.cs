/*
 * On the server, each frame, finds the nearest free ore and walks the vault toward it, turning off
 * VaultFollowOwner while it does so. When no ore qualifies, the vault is full or the vault is not
 * resting unheld on the ground, VaultFollowOwner is switched back on. Candidate ore must lie near
 * the owner, but the nearest one is chosen by its distance from the vault.
 */
using System.Linq;
using Data;
using ItemManagerUnsafe;
using Mirror;
using UnityEngine;

public class VaultCollectOre : NetworkBehaviour
{
    [SerializeField] private float collectDistance = 1f;
    [SerializeField] private float followSpeed = 3f;

    private Vault _vault;
    private VaultFollowOwner _vaultFollowOwner;
    
    private void Start()
    {
        _vaultFollowOwner = GetComponent<VaultFollowOwner>();
        _vault = GetComponent<Vault>();
    }

    private void Update()
    {
        if(!NetworkServer.active) return;

        var targetOre = GetClosestOre();
        // Ore is chased only while it is within collectDistance of the owner, the vault still has
        // space and it rests unheld on the ground; otherwise following the owner resumes.
        if (targetOre != null && IsItemInRange(targetOre) && !_vault.IsFull && _vault.Item.IsGrounded && !_vault.Item.IsHeld)
        {
            // Disabling VaultFollowOwner keeps it from moving the vault while the vault moves
            // toward ore.
            GetComponent<VaultFollowOwner>().enabled = false;
            
            FollowOre(targetOre);
        }
        else
        {
            GetComponent<VaultFollowOwner>().enabled = true;
        }
    }

    private void FollowOre(Item ore)
    {
        var currentPosition = transform.position;
        var orePosition = ore.transform.position;
        var direction = (orePosition - currentPosition).normalized;
        var velocity = direction * followSpeed;
        // Steps the vault at followSpeed units per second; with a speed of 3 and a frame of 0.02
        // s, it moves 0.06 units.
        var targetPosition = currentPosition + velocity * Time.deltaTime;
        transform.position = targetPosition;
        
        // The speed passed to the walk animation is followSpeed, or 0 when the vault already sits
        // on the ore, because normalizing a zero vector gives zero.
        _vaultFollowOwner.SetWalkAnimation(velocity.magnitude);
    }

    private bool IsItemInRange(Item item)
    {
        if (!_vault.Owner) return false;
        return Vector2.Distance(item.transform.position, _vault.Owner.transform.position) < collectDistance;
    }

    private Item GetClosestOre()
    {
        // Starting at float.MaxValue lets the first candidate win, and a null Item is returned
        // when none qualifies.
        var targetOre = (Item: (Item)null, Distance: float.MaxValue);
        // Only ore without a trait that can be picked up, lies on the ground, is not held and is
        // inside WorldBound is considered.
        var items = ItemManager.Items.Where(x => x.Type.HasFlag(ItemType.Resource)
                                                 && !x.IsHaveTrait
                                                 && x != null
                                                 && x.IsCanPickUp 
                                                 && x.IsGrounded 
                                                 && !x.IsHeld 
                                                 && WorldBound.IsIn(x.transform.position));
        
        foreach (var item in items)
        {
            // Squared distance ranks items the same way as distance, so no square root is needed.
            var distance = Vector2.SqrMagnitude((Vector2)item.transform.position - (Vector2)transform.position);
            if (distance < targetOre.Distance)
            {
                targetOre = (item, distance);
            }
        }

        return targetOre.Item;
    }
}
