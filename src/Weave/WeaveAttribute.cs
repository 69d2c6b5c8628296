using System;

namespace Weave
{
    /// <summary>
    /// Marks a class for the build's IL weaver. Here nothing is woven: the marked class runs as
    /// written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class WeaveAttribute : Attribute
    {
    }
}
