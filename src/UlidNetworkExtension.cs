/*
 * Sends a Ulid as its text form and parses it back. Parse throws if the received text is not a
 * valid ULID.
 */
using JetBrains.Annotations;
using Mirror;

[UsedImplicitly]
public static class UlidNetworkExtension {
    [UsedImplicitly]
    public static void WriteUlid(this NetworkWriter writer, System.Ulid value) {
        writer.WriteString(value.ToString());
    }

    [UsedImplicitly]
    public static System.Ulid ReadUlid(this NetworkReader reader) => System.Ulid.Parse(reader.ReadString());
}
