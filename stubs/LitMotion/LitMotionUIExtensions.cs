// Stand-in for LitMotion.Extensions' bindings to uGUI (Graphic, Image, CanvasGroup).
using LitMotion.Adapters;
using UnityEngine;
using UnityEngine.UI;

namespace LitMotion.Extensions
{
    public static class LitMotionUIExtensions
    {
        public static MotionHandle BindToColor<O, A>(this MotionBuilder<Color, O, A> b, Graphic g) where A : struct, IMotionAdapter<Color, O> => b.Bind(g, (v, x) => x.color = v);
        public static MotionHandle BindToColorA<O, A>(this MotionBuilder<float, O, A> b, Graphic g) where A : struct, IMotionAdapter<float, O>
            => b.Bind(g, (v, x) => { var c = x.color; c.a = v; x.color = c; });
        public static MotionHandle BindToFillAmount<O, A>(this MotionBuilder<float, O, A> b, Image i) where A : struct, IMotionAdapter<float, O> => b.Bind(i, (v, x) => x.fillAmount = v);
        public static MotionHandle BindToAlpha<O, A>(this MotionBuilder<float, O, A> b, CanvasGroup g) where A : struct, IMotionAdapter<float, O> => b.Bind(g, (v, x) => x.alpha = v);
    }
}
