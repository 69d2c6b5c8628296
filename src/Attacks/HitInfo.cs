/*
 * Holds an array of target entities, which is null in a default value.
 */
using R3;
using R3.Triggers;
using UnityEngine;

namespace Attacks
{
    public struct HitInfo
    {
        public Entity[] Targets;
    }
}
