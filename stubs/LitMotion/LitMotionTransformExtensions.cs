// Stand-in for LitMotion.Extensions' bindings to Transform and RectTransform.
using LitMotion.Adapters;
using UnityEngine;

namespace LitMotion.Extensions
{
    public static class LitMotionTransformExtensions
    {
        public static MotionHandle BindToPosition<O, A>(this MotionBuilder<Vector3, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector3, O> => b.Bind(t, (v, x) => x.position = v);
        public static MotionHandle BindToPositionXY<O, A>(this MotionBuilder<Vector2, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector2, O>
            => b.Bind(t, (v, x) => { var p = x.position; p.x = v.x; p.y = v.y; x.position = p; });
        public static MotionHandle BindToLocalPosition<O, A>(this MotionBuilder<Vector3, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector3, O> => b.Bind(t, (v, x) => x.localPosition = v);
        public static MotionHandle BindToLocalPositionX<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var p = x.localPosition; p.x = v; x.localPosition = p; });
        public static MotionHandle BindToLocalPositionY<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var p = x.localPosition; p.y = v; x.localPosition = p; });
        public static MotionHandle BindToLocalPositionXY<O, A>(this MotionBuilder<Vector2, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector2, O>
            => b.Bind(t, (v, x) => { var p = x.localPosition; p.x = v.x; p.y = v.y; x.localPosition = p; });
        public static MotionHandle BindToLocalScale<O, A>(this MotionBuilder<Vector3, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector3, O> => b.Bind(t, (v, x) => x.localScale = v);
        public static MotionHandle BindToLocalScaleX<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var s = x.localScale; s.x = v; x.localScale = s; });
        public static MotionHandle BindToLocalScaleY<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var s = x.localScale; s.y = v; x.localScale = s; });
        public static MotionHandle BindToLocalScaleXY<O, A>(this MotionBuilder<Vector2, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector2, O>
            => b.Bind(t, (v, x) => { var s = x.localScale; s.x = v.x; s.y = v.y; x.localScale = s; });
        public static MotionHandle BindToLocalRotation<O, A>(this MotionBuilder<Quaternion, O, A> b, Transform t) where A : struct, IMotionAdapter<Quaternion, O> => b.Bind(t, (v, x) => x.localRotation = v);
        public static MotionHandle BindToEulerAnglesZ<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var e = x.eulerAngles; e.z = v; x.eulerAngles = e; });
        public static MotionHandle BindToLocalEulerAngles<O, A>(this MotionBuilder<Vector3, O, A> b, Transform t) where A : struct, IMotionAdapter<Vector3, O> => b.Bind(t, (v, x) => x.localEulerAngles = v);
        public static MotionHandle BindToLocalEulerAnglesY<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var e = x.localEulerAngles; e.y = v; x.localEulerAngles = e; });
        public static MotionHandle BindToLocalEulerAnglesZ<O, A>(this MotionBuilder<float, O, A> b, Transform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var e = x.localEulerAngles; e.z = v; x.localEulerAngles = e; });

        public static MotionHandle BindToAnchoredPosition<O, A>(this MotionBuilder<Vector2, O, A> b, RectTransform t) where A : struct, IMotionAdapter<Vector2, O> => b.Bind(t, (v, x) => x.anchoredPosition = v);
        public static MotionHandle BindToAnchoredPositionY<O, A>(this MotionBuilder<float, O, A> b, RectTransform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var p = x.anchoredPosition; p.y = v; x.anchoredPosition = p; });
        public static MotionHandle BindToSizeDelta<O, A>(this MotionBuilder<Vector2, O, A> b, RectTransform t) where A : struct, IMotionAdapter<Vector2, O> => b.Bind(t, (v, x) => x.sizeDelta = v);
        public static MotionHandle BindToSizeDeltaX<O, A>(this MotionBuilder<float, O, A> b, RectTransform t) where A : struct, IMotionAdapter<float, O>
            => b.Bind(t, (v, x) => { var s = x.sizeDelta; s.x = v; x.sizeDelta = s; });
    }
}
