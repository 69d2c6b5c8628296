/*
 * Lets Mirror send DiceFace values by writing each as one byte and casting the byte read back, so
 * values must fit in 0–255.
 */
using JetBrains.Annotations;
using Mirror;

namespace Prototype.Boss.DiceBoss
{
    [UsedImplicitly]
    public static class DiceFaceNetworkExtension
    {
        [UsedImplicitly]
        public static void WriteDiceFace(this NetworkWriter writer, DiceFace value)
        {
            writer.WriteByte((byte)value);
        }

        [UsedImplicitly]
        public static DiceFace ReadDiceFace(this NetworkReader reader)
        {
            return (DiceFace)reader.ReadByte();
        }
    }
}
