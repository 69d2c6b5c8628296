/*
 * Shield source flags at bits one to three, so a default value matches no member.
 */
using System;

[Flags]
public enum ShieldEventTypes
{
    Item = 1 << 1,
    Trait = 1 << 2,
    Shared = 1 << 3,
}
