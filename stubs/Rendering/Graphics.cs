// Stand-in for UnityEngine.Graphics: Blit draws nothing here.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}
