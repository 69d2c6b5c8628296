/*
 * Mirror uses these extension methods to send NetworkUuid. The reader must take the fields in the
 * write order: a byte, then a uint.
 */
using JetBrains.Annotations;
using Mirror;

[UsedImplicitly]
public static class NetworkUuidNetworkExtension {
    [UsedImplicitly]
    public static void WriteNetworkUuid(this NetworkWriter writer, NetworkUuid value) {
        writer.WriteByte(value.PlayerId);
        writer.WriteUInt(value.SubId);
    }

    [UsedImplicitly]
    public static NetworkUuid ReadNetworkUuid(this NetworkReader reader) => new(reader.ReadByte(), reader.ReadUInt());
}
