/*
 * Lets Mirror send StatId values by writing the network id as a uint, then the int id, and reading
 * them back in that order.
 */
using JetBrains.Annotations;
using Mirror;
using StatSystem;

[UsedImplicitly]
public static class StatIdExtensions {
    [UsedImplicitly]
    public static void WriteStatId(this NetworkWriter writer, StatId statId) {
        writer.WriteUInt(statId.NetworkId);
        writer.WriteInt(statId.Id);
    }

    [UsedImplicitly]
    public static StatId ReadStatId(this NetworkReader reader) {
        return StatId.Create(reader.ReadUInt(), reader.ReadInt());
    }
}
