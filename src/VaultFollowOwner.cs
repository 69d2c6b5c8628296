/*
 * Makes a vault item walk after its owner, driven only by the server. Each server frame checks
 * that an owner exists, the item is grounded and not held. When the item is farther than
 * followDistance, it steps toward the owner at 80% of the owner's move speed and sends that speed
 * to clients for the walk animation. Otherwise it sends a zero velocity. The sprite flip is sent
 * whenever the checks pass, even while the vault stays close.
 */
using Mirror;
using UnityEngine;

[RequireComponent(typeof(Item))]
[RequireComponent(typeof(Vault))]
public class VaultFollowOwner : NetworkBehaviour
{
    private static readonly int Velocity = Animator.StringToHash("Velocity");

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private float followSpeed = 1.92f;

    [SerializeField]
    private float followDistance = 1f;
    
    private Item _item;
    private Vault _vault;
    
    private void Start()
    {
        _item = GetComponent<Item>();
        _vault = GetComponent<Vault>();
        
        // Randomizing per instance spreads out several vaults following one owner; with the
        // default, the distance ends up between 0.5 and 1.5.
        followDistance += Random.Range(-0.5f, 0.5f);
        followSpeed += Random.Range(-0.3f, 0.3f);
    }

    private void Update()
    {
        // Clients leave here; they receive the animation and flip state through the RPCs below.
        if (!NetworkServer.active)
        {
            return;
        }

        Player owner = _vault.Owner;
        if (!UpdatePosition(owner))
        {
            DisableWalkAnimation();
        }
    }
    
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, followDistance);
    }

    private bool UpdatePosition(Player target)
    {
        if (target == null)
        {
            return false;
        }
        
        if (_item.IsGrounded is false)
        {
            return false;
        }

        if (_item.IsHeld is true)
        {
            return false;
        }
        
        Vector3 targetPosition = target.transform.position;
        Vector3 currentPosition = transform.position;
        float distance = Vector3.Distance(targetPosition, currentPosition);

        UpdateRenderFlip(targetPosition, currentPosition);
        
        if (distance < followDistance)
        {
            return false;
        }

        // An owner speed of 5 gives 4 units per second, which is a step of about 0.067 at 60
        // frames per second.
        Vector3 velocity = ((targetPosition - currentPosition).normalized * (target.Stat.MoveSpeed.Value * 0.8f));
        Vector3 nextPosition = currentPosition + (velocity * Time.deltaTime);
        transform.position = nextPosition;
        
        SetWalkAnimation(velocity.magnitude);
        
        return true;
    }

    [ClientRpc]
    private void DisableWalkAnimation()
    {
        animator.SetFloat(Velocity, 0f);
    }

    [ClientRpc]
    public void SetWalkAnimation(float moveForce)
    {
        animator.SetFloat(Velocity, moveForce);
    }

    [ClientRpc]
    private void UpdateRenderFlip(Vector3 targetPosition, Vector3 currentPosition)
    {
        if (_item == null)
        {
            return;
        }
        
        SpriteRenderer renderer = _item.ItemSprite;
        // The sprite flips when the owner is to the right, and the highlight copies the flag so
        // both sprites match.
        renderer.flipX = targetPosition.x > currentPosition.x;
        _vault.HighlightSprite.flipX = renderer.flipX;
    }
}
