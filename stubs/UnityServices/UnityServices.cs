// Stand-in for Unity.Services.Core: initialization completes at once, with no service behind it.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}
