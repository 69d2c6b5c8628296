/*
 * Thrown by TraitGroup when adding a trait to a group already at MaxTraitCount.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class TraitCountExceededException : TraitException
    {
        public TraitCountExceededException(Trait trait, string message) : base(trait, message)
        {
        }
    }   
}
