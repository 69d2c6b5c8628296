/*
 * Abstract component whose subclasses return the Entity chosen as their target.
 */
using Mirror;
using UnityEngine;
using ZLinq;

namespace TargetSearchers
{
    public abstract class TargetSearcher : LivingEntityComponent
    {
        public abstract Entity SearchTarget();
    }
}
