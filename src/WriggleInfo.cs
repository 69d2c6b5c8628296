/*
 * Holds a set of wriggle tuning values and lets Mirror send them. WriteWriggleInfo packs the
 * struct with MemoryPack into a length-prefixed byte block, and ReadWriggleInfo unpacks that block
 * into the struct.
 */
using MemoryPack;
using Mirror;

[MemoryPackable(GenerateType.Object)]
public partial struct WriggleInfo
{
    public float WriggleTimeRatio;
    public float PlayerWriggleStrength;
    public float CameraRatio;
    public float OrthographicSizeValue;
    public float TargetYOffsetValue;
    public bool IsNoNeedHeld;
    public bool IsSweating;
}

public static class WriggleInfoNetworkWriter
{
    public static void WriteWriggleInfo(this NetworkWriter writer, WriggleInfo info)
    {
        var result = MemoryPackSerializer.Serialize(info);
        writer.WriteBytesAndSize(result);
    }

    public static WriggleInfo ReadWriggleInfo(this NetworkReader reader)
    {
        return MemoryPackSerializer.Deserialize<WriggleInfo>(reader.ReadBytesAndSize());
    }
}
