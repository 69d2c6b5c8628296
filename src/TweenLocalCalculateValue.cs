/*
 * Pairs a LocalCalculatedValue with a displayed TweeningValue that follows its computed Value,
 * either at once or through a DOTween tween. Each add or remove first changes the calculated
 * value, then kills any running tween. It then either snaps or starts a new tween from the current
 * displayed value. OnValueChanged fires on every TweeningValue write, so once per tween update.
 */
using DG.Tweening;

using System;



public class TweenLocalCalculateValue

{

    public LocalCalculatedValue LocalCalculatedValue { get; }



    public float TweeningValue

    {

        get => _tweeningValue;

        set

        {

            var previousValue = _tweeningValue;

            _tweeningValue = value;

            OnValueChanged?.Invoke(previousValue, value);

        }

    }



    private Tweener _tweener;

    private float _tweeningValue;





    public TweenLocalCalculateValue(float baseValue)

    {

        LocalCalculatedValue = new LocalCalculatedValue(baseValue);

        _tweener = null;

        // Raises OnValueChanged before any listener can be attached.
        TweeningValue = baseValue;

    }



    public Tweener AddCalculator(LocalCalculatedValue.Calculator calculator, float duration = 0)

    {

        LocalCalculatedValue.AddCalculator(calculator);



        // Only an exact zero snaps and returns null; any other duration tweens.
        if (duration == 0)

        {

            _tweener?.Kill();

            TweeningValue = LocalCalculatedValue.Value;

            return null;

        }



        _tweener?.Kill();

        // The getter starts from the current displayed value, so a new target set mid-tween
        // continues from where the last tween stopped.
        _tweener = DOTween.To(() => TweeningValue, x => TweeningValue = x, LocalCalculatedValue.Value, duration);

        return _tweener;

    }



    public Tweener RemoveCalculator(LocalCalculatedValue.Calculator calculator, float duration)

    {

        LocalCalculatedValue.RemoveStatModifier(calculator);



        if (duration == 0)

        {

            _tweener?.Kill();

            TweeningValue = LocalCalculatedValue.Value;

            return null;

        }



        _tweener?.Kill();

        _tweener = DOTween.To(() => TweeningValue, x => TweeningValue = x, LocalCalculatedValue.Value, duration);

        return _tweener;

    }



    public Tweener RemoveCalculatorFromSource(object source, float duration = 0)

    {

        LocalCalculatedValue.RemoveStatModifierFromSource(source);



        if (duration == 0)

        {

            _tweener?.Kill();

            TweeningValue = LocalCalculatedValue.Value;

            return null;

        }



        _tweener?.Kill();

        _tweener = DOTween.To(() => TweeningValue, x => TweeningValue = x, LocalCalculatedValue.Value, duration);

        return _tweener;

    }



    public event Action<float, float> OnValueChanged;

}
