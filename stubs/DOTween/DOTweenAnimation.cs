// Stand-in for DOTween Pro's DOTweenAnimation component: an inspector-set tween of its duration, played, restarted and completed on call.
using UnityEngine;

namespace DG.Tweening
{
    public class DOTweenAnimation : MonoBehaviour
    {
        public float duration = 1f;
        public float delay;
        public Ease easeType = Ease.OutQuad;
        public int loops = 1;
        public LoopType loopType;
        public bool autoPlay = true;
        public bool autoKill = true;
        public Tween tween;

        void Start() { if (autoPlay) CreateTween(); }

        void CreateTween()
        {
            // Here the tween is only an empty interval that animates nothing; DOTween Pro's
            // component tweens the property chosen in the inspector.
            tween = DOTween.Sequence().AppendInterval(duration).SetTarget(this).SetDelay(delay).SetEase(easeType)
                .SetLoops(loops, loopType).SetAutoKill(autoKill).SetLink(gameObject);
        }

        public void DOPlay()
        {
            if (!tween.IsActive()) CreateTween();
            tween.Play();
        }

        public void DORestart()
        {
            if (!tween.IsActive()) CreateTween();
            tween.Restart();
        }

        public void DOComplete() => tween.Complete();
    }
}
