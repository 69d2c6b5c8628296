/*
 * Empty MonoBehaviour that declares no fields or methods of its own.
 */
using UnityEngine;

namespace _02.Scripts.Entity.LivingEntity.Player
{
    public class PlayerSpriteController : MonoBehaviour
    {
    }
}
