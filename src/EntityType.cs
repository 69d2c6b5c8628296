/*
 * Entity kind flags with one bit each. Player, Enemy and Creature are unions of those bits.
 */
using System;

[Flags]
public enum EntityType
{
    None = 0,
    Structure = 1 << 0,
    Daddy = 1 << 1,
    Eggy = 1 << 2,
    Monster = 1 << 3,
    Ore = 1 << 4,
    Ghost = 1 << 5,
    InstallationObject = 1 << 6,
    Npc = 1 << 7,
    Player = Daddy | Eggy,
    Plant = 1 << 8,

    Item = 1 << 9,
    Nexus = 1 << 10,
    Boss = 1 << 12,
    /// <summary>
    /// Enemy ORs Monster, Boss and BuffMonster. C# allows naming BuffMonster before its
    /// declaration.
    /// </summary>
    Enemy = Monster | Boss | BuffMonster,
    Zombie = 1 << 13,
    BuffMonster = 1 << 14,
    Friend = 1 << 15,

    Creature = Daddy | Eggy | Monster | Npc | Boss | Zombie | BuffMonster,


    All = ~0
}
