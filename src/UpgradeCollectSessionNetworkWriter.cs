/*
 * Mirror reader and writer extensions that send an ItemCollectSession as one length-prefixed
 * MemoryPack blob; members marked MemoryPackIgnore, such as IsEnded, are recomputed from Id after
 * reading.
 */
using Mirror;

public static class UpgradeCollectSessionNetworkWriter
{
    public static void WriteUpgradeCollectSession(this NetworkWriter writer, ItemCollectSession session)
    {
        var data = MemoryPack.MemoryPackSerializer.Serialize(ref session);
        writer.WriteBytesAndSize(data);
    }

    public static ItemCollectSession ReadUpgradeCollectSession(this NetworkReader reader)
    {
        var data = reader.ReadBytesAndSize();
        return MemoryPack.MemoryPackSerializer.Deserialize<ItemCollectSession>(data);
    }
}
