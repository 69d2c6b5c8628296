// Stand-in for inspector attributes from editor tooling ([ReadOnly], [ShowInInspector], [EditorButton]): editor hints, no effect here.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ShowInInspectorAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public sealed class EditorButtonAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field)]
public sealed class ReadOnlyAttribute : Attribute { }
