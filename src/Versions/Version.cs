using UnityEngine;

namespace Versions
{
    /// <summary>
    /// The build's version string that the server, clients and Steam lobbies compare.
    /// </summary>
    public static class Version
    {
        public static string VersionString => Application.version;
    }
}
