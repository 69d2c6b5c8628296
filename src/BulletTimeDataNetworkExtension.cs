/*
 * Lets Mirror send BulletTimeData values, as in the bullet arrays passed to client RPCs. The
 * bullet goes over the wire as its network id and is looked up again when read.
 */
using JetBrains.Annotations;
using Mirror;

[UsedImplicitly]
public static class BulletTimeDataNetworkExtension
{
    [UsedImplicitly]
    public static void WriteBulletTimeData(this NetworkWriter writer, BulletTimeData value)
    {
        // A missing bullet is written as id 0 and 0, so the field layout stays fixed.
        if (value.Bullet == null)
        {
            writer.WriteByte(0);
            writer.WriteUInt(0);
        }
        else
        {
            writer.WriteByte(value.Bullet.NetworkUuid.PlayerId);
            writer.WriteUInt(value.Bullet.NetworkUuid.SubId);
        }
        
        writer.WriteFloat(value.OriginSpeed);
        writer.WriteFloat(value.StartTime);
        writer.WriteFloat(value.Delay);
    }

    [UsedImplicitly]
    public static BulletTimeData ReadBulletTimeData(this NetworkReader reader)
    {
        // Fields are read in the order the writer wrote them: the id first, then the three floats.
        byte playerId = reader.ReadByte();
        uint subId = reader.ReadUInt();
        var bulletUuid = new NetworkUuid(playerId, subId);
        
        return new BulletTimeData
        {
            OriginSpeed = reader.ReadFloat(),
            StartTime = reader.ReadFloat(),
            Delay = reader.ReadFloat(),
            Bullet = NetworkSingleton<BulletManager>.Instance.GetBullet(bulletUuid)
        };
    }
}
