/*
 * Holds per-player trait data in a MemoryPack-serializable struct; the session counts as ended
 * whenever its Id equals Ulid.Empty.
 */
using System;
using CharacterStats.Traits;
using MemoryPack;

[MemoryPackable]
public partial struct EvolutionSession
{
    public int PlayerId;
    public Ulid Id { get; set; }
    [MemoryPackIgnore]
    public bool IsEnded => Id == Ulid.Empty;
    public int ChoiceCount { get; set; }
    
    public TraitInfo[] RandomTraits { get; set; }
    public TraitInfo[] CurrentChoices { get; init; }
}
