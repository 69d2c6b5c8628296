// Stand-in for Steamworks networking utilities: settings held, and the one local ping location.
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamNetworkingUtils
    {
        public static int SendBufferSize { get; set; }
        public static int NagleTime { get; set; }

        public static NetPingLocation? LocalPingLocation => SteamClient.IsValid ? NetPingLocation.Local : null;

        // Only the local location is known: no time to it, and no estimate (-1) to anything else.
        public static int EstimatePingTo(NetPingLocation target) => target.ToString() == NetPingLocation.Local.ToString() ? 0 : -1;

        public static Task WaitForPingDataAsync(float maxAgeInSeconds = 300) => Task.CompletedTask;
    }
}

namespace Steamworks.Data
{
    public struct NetPingLocation
    {
        internal static readonly NetPingLocation Local = new NetPingLocation("local=0");
        readonly string _text;
        NetPingLocation(string text) => _text = text;

        public static NetPingLocation? TryParseFromString(string str) =>
            string.IsNullOrEmpty(str) || !str.Contains('=') ? null : new NetPingLocation(str);

        public override string ToString() => _text ?? "";
    }
}
