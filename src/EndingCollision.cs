/*
 * Forwards 2D collisions with players to their movement component: on contact it reports a wall
 * whose direction is this object's right vector, using the configured rotate strength, and on
 * separation it reports leaving the wall.
 */
using UnityEngine;

public class EndingCollision : MonoBehaviour
{
    [SerializeField] private float _rotateStrength = 1;
    public void OnCollisionEnter2D(Collision2D other)
    {
        var player = other.gameObject.GetComponentInParent<Player>();
        if (player == null)
        {
            return;
        }

        player.Move.OnCollisionWithWall(transform.right, _rotateStrength);
    }
    
    public void OnCollisionExit2D(Collision2D other)
    {
        var player = other.gameObject.GetComponentInParent<Player>();
        if (player == null)
        {
            return;
        }
        player.Move.OnCollisionExitWithWall();
    }
}
