/*
 * Computes a float stat from a base value and a list of calculators that add to, multiply or
 * replace the running result. Each change to the base or to the list recomputes Value through
 * CalculateValue and raises OnValueChanged with the old and new values. Calculators are sorted by
 * OrderType and then by CalculateType before being applied in turn. Each carries the source object
 * that allows all of one source's entries to be removed together.
 */
using System;

using System.Collections.Generic;



using ZLinq;



public class LocalCalculatedValue

{

    public float Value { get; private set; }

    public float BaseValue

    {

        get => _baseValue;

        set

        {

            // Changes smaller than 0.0001 are ignored and raise no event.
            if (Math.Abs(_baseValue - value) < 0.0001f) return;

            var previousValue = Value;

            _baseValue = value;

            CalculateValue();

            OnValueChanged?.Invoke(previousValue, Value);

        }

    }



    /// <summary>
    /// True if any calculator replaces the value, even though calculators applied after it still
    /// change the result.
    /// </summary>
    public bool IsFixed => _calculators.Any(x => x.CalculateType == CalculateTypeEnum.Fix);



    private float _baseValue;

    private List<Calculator> _calculators;



    public LocalCalculatedValue()

    {

        Value = 0;

        _baseValue = 0;

        _calculators = new List<Calculator>();

    }



    public LocalCalculatedValue(float baseValue)

    {

        var previousValue = Value;

        _baseValue = baseValue;

        Value = baseValue;

        _calculators = new List<Calculator>();

        CalculateValue();



        OnValueChanged?.Invoke(previousValue, Value);

    }



    public void AddCalculator(Calculator calculator)

    {

        var previousValue = Value;



        _calculators.Add(calculator);

        calculator.SetOwner(this);

        // The event fires even when the result does not change.
        CalculateValue();

        OnValueChanged?.Invoke(previousValue, Value);

    }



    public void RemoveStatModifier(Calculator calculator)

    {

        var previousValue = Value;



        // Removes the first entry equal to calculator; removing one that is not in the list leaves
        // Value as it was.
        _calculators.Remove(calculator);

        calculator.RemoveOwner();

        CalculateValue();



        OnValueChanged?.Invoke(previousValue, Value);

    }



    public void RemoveStatModifierFromSource(object source)

    {

        var previousValue = Value;



        // Sources are compared by reference, since both sides are typed object.
        _calculators.RemoveAll(x => x.Source == source);

        CalculateValue();



        OnValueChanged?.Invoke(previousValue, Value);

    }



    private float CalculateValue()

    {

        var result = _baseValue;

        // The sorted list is kept, so the order of application depends only on the two keys.
        // Example: with base 10, an Add of 5 and a Multiply of 2, Add first gives (10 + 5) * 2 =
        // 30 and Multiply first gives 10 * 2 + 5 = 25; a Fix discards everything before it.
        _calculators = _calculators

            .OrderBy(x => x.OrderType)

            .ThenBy(x => x.CalculateType)

            .ToList();



        foreach (var calculator in _calculators)

        {

            // Each calculator is passed to its own delegate, which reads Value from that argument.
            result = calculator.Calculate(calculator, result);

        }



        Value = result;



        return result;

    }



    #region event



    public event Action<float, float> OnValueChanged;



    #endregion



    #region Inner



    /// <summary>
    /// One step of the calculation: a fixed amount, how it combines with the running result, two
    /// sort keys and the source it came from.
    /// </summary>
    public struct Calculator

    {

        public readonly object Source;

        public readonly CalculatorOrderType OrderType;

        public readonly CalculateTypeEnum CalculateType;



        public readonly Func<Calculator, float, float> Calculate;



        private LocalCalculatedValue _owner;



        private float _value;



        private float Value

        {

            get => _value;

            set

            {

                _value = value;

                OnValueChanged?.Invoke(_owner);

            }

        }





        public Calculator(object source, float value, CalculateTypeEnum calculateType = CalculateTypeEnum.Add,

            CalculatorOrderType orderType = CalculatorOrderType.Default)

        {

            // Zeroes every field first so the Value setter below can run before the remaining
            // fields are assigned.
            this = default;

            Source = source;

            OrderType = orderType;

            Value = value;

            CalculateType = calculateType;



            

            // An unlisted CalculateTypeEnum value throws ArgumentOutOfRangeException.
            switch (calculateType)

            {

                case CalculateTypeEnum.Add:

                    Calculate = (calculator, current) => calculator.Value + current;

                    break;

                case CalculateTypeEnum.Multiply:

                    Calculate = (calculator, current) => calculator.Value * current;

                    break;

                case CalculateTypeEnum.Fix:

                    Calculate = (calculator, current) => calculator.Value;

                    break;

                default:

                    throw new ArgumentOutOfRangeException(nameof(calculateType), calculateType, null);

            }

            
            
            OnValueChanged = null;

        }



        public void SetOwner(LocalCalculatedValue owner)

        {

            _owner = owner;

            // While owned, a change to the private Value would recompute the owner.
            OnValueChanged = calculatedValue => calculatedValue.CalculateValue();

        }



        public void RemoveOwner()

        {

            _owner = null;

            OnValueChanged = null;

        }



        #region event



        public event Action<LocalCalculatedValue> OnValueChanged;



        #endregion

    }



    #endregion

}
