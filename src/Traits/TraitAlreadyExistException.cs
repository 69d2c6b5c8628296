/*
 * Thrown by TraitGroup when a group that forbids duplicates already holds the trait's id.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class TraitAlreadyExistException : TraitException
    {
        public TraitAlreadyExistException(Trait trait, string message) : base(trait, message)
        {
        }
    }   
}
