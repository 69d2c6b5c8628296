/*
 * A serializable pair of an angle and a set of GameObjects, edited in the inspector.
 */
using UnityEngine;

namespace Prototype.Boss
{
    [System.Serializable]
    public class AngleSprite
    {
        public float angle;

        public GameObject[] targets = System.Array.Empty<GameObject>();
    }
}
