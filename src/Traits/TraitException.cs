/*
 * Exception that carries the trait it concerns alongside its message.
 */
using System;

namespace Traits
{
    public class TraitException : Exception
    {
        public Trait Trait { get; }

        public TraitException(Trait trait, string message) : base(message)
        {
            this.Trait = trait;
        }
    }
}
