/*
 * Attribute for classes that records a LifeTime value, read back through its LifeTime property.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
    public class SingletonLifeTimeAttribute : Attribute
    {
        public SingletonLifeTimeAttribute(LifeTime lifeTime)
        {
            LifeTime = lifeTime;
        }

        public LifeTime LifeTime { get; }
    }
