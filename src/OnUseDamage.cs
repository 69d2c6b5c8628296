/*
 * Declares an item event behaviour that adds nothing to its base class.
 */
using UnityEngine;

public class OnUseDamage : ItemEventBehaviour
{
}
