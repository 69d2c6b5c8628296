using UnityEngine;

namespace Versions
{
    /// <summary>
    /// The game's version as lobbies and connecting clients compare it: the build's application
    /// version.
    /// </summary>
    public static class Version
    {
        public static string VersionString => Application.version;
    }
}
