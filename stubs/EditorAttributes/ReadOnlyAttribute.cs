// Stand-in for the inspector's [ReadOnly] field attribute (global namespace): an editor drawer hint, no effect here.
using System;

[AttributeUsage(AttributeTargets.Field)]
public sealed class ReadOnlyAttribute : Attribute { }
