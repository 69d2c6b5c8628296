/*
 * Declares an empty component class with no fields or behaviour.
 */
using UnityEngine;

namespace Prototype.Boss.StumbleBoss
{
    public class Spike : MonoBehaviour
    {
    }
}
