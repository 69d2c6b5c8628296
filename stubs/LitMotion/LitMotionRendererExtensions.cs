// Stand-in for LitMotion.Extensions' bindings to SpriteRenderer and Material.
using LitMotion.Adapters;
using UnityEngine;

namespace LitMotion.Extensions
{
    public static class LitMotionRendererExtensions
    {
        public static MotionHandle BindToColor<O, A>(this MotionBuilder<Color, O, A> b, SpriteRenderer r) where A : struct, IMotionAdapter<Color, O> => b.Bind(r, (v, x) => x.color = v);
        public static MotionHandle BindToColorA<O, A>(this MotionBuilder<float, O, A> b, SpriteRenderer r) where A : struct, IMotionAdapter<float, O>
            => b.Bind(r, (v, x) => { var c = x.color; c.a = v; x.color = c; });
        public static MotionHandle BindToMaterialFloat<O, A>(this MotionBuilder<float, O, A> b, Material m, string name) where A : struct, IMotionAdapter<float, O> => b.Bind(m, (v, x) => x.SetFloat(name, v));
        public static MotionHandle BindToMaterialFloat<O, A>(this MotionBuilder<float, O, A> b, Material m, int nameID) where A : struct, IMotionAdapter<float, O> => b.Bind(m, (v, x) => x.SetFloat(nameID, v));
        public static MotionHandle BindToMaterialColor<O, A>(this MotionBuilder<Color, O, A> b, Material m, string name) where A : struct, IMotionAdapter<Color, O> => b.Bind(m, (v, x) => x.SetColor(name, v));
    }
}
