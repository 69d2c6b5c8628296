using System;

/// <summary>
/// The side an entity fights on. Entities of one team do not attack each other; Hero is the other
/// name the code reads for Player, Enemy and AI for Monster, and Both is Player and Monster.
/// </summary>
[Flags]
public enum TeamType
{
    None = 0,
    Player = 1 << 0,
    Monster = 1 << 1,
    Boss = 1 << 2,
    Bot = 1 << 3,
    Gimmick = 1 << 4,
    Zombie = 1 << 5,

    Hero = Player,
    Enemy = Monster,
    AI = Monster,
    Both = Player | Monster,
}

public static class TeamTypeExtension
{
    /// <summary>
    /// An entity with no team can attack and be attacked by anyone; otherwise only another team.
    /// </summary>
    public static bool IsCanAttack(this TeamType team, TeamType other) =>
        team == TeamType.None || other == TeamType.None || team != other;
}
