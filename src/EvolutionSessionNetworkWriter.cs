/*
 * Mirror reader and writer extensions: a whole EvolutionSession travels as one length-prefixed
 * MemoryPack byte blob, while a TraitInfo sent on its own carries only its TraitId string.
 */
using CharacterStats.Traits;
using Mirror;

public static class EvolutionSessionNetworkWriter
{
    public static void WriteEvolutionSession(this NetworkWriter writer, EvolutionSession session)
    {
        // The struct parameter is already a copy, so passing it by ref to Serialize leaves the
        // caller's session untouched.
        var data = MemoryPack.MemoryPackSerializer.Serialize(ref session);
        writer.WriteBytesAndSize(data);
    }

    public static EvolutionSession ReadEvolutionSession(this NetworkReader reader)
    {
        var data = reader.ReadBytesAndSize();
        return MemoryPack.MemoryPackSerializer.Deserialize<EvolutionSession>(data);
    }

    public static void WriteTraitInfo(this NetworkWriter writer, TraitInfo info)
    {
        writer.WriteString(info.TraitId);
    }

    public static TraitInfo ReadTraitInfo(this NetworkReader reader)
    {
        // Any TraitInfo members besides TraitId stay at their defaults on the reading side.
        return new TraitInfo
        {
            TraitId = reader.ReadString()
        };
    }
}
