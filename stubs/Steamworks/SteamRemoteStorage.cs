// Stand-in for Steamworks cloud files: files in a local folder under the persistent data path.
using System.IO;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        static string PathOf(string filename) => Path.Combine(UnityEngine.Application.persistentDataPath, "SteamRemoteStorage", filename);

        /// <summary>
        /// Follows only client validity; Steam checks the account's and app's cloud settings.
        /// </summary>
        public static bool IsCloudEnabled => SteamClient.IsValid;

        public static bool FileExists(string filename) => File.Exists(PathOf(filename));

        public static byte[] FileRead(string filename) => FileExists(filename) ? File.ReadAllBytes(PathOf(filename)) : null;

        public static bool FileWrite(string filename, byte[] data)
        {
            var path = PathOf(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return true;
        }
    }
}
