/*
 * Builds ordered handler chains in which each handler gets the value and a continuation. A handler
 * may pass on a changed value, call the continuation later, or end the chain by never calling it.
 * The two-parameter class does the same with a pair of values.
 */
using System;
using System.Collections.Generic;

namespace Scripts.Util
{
    public class Processor<T>
    {
        private readonly List<HandleDelegate<T>> _delegates = new();

        public void Add(HandleDelegate<T> handleDelegate)
        {
            _delegates.Add(handleDelegate);
        }

        public void Remove(HandleDelegate<T> handleDelegate)
        {
            _delegates.Remove(handleDelegate);
        }

        public void Clear()
        {
            _delegates.Clear();
        }

        public void Process(T value, Action<T> next)
        {
            ProcessNext(value, next, 0);
        }

        private void ProcessNext(T value, Action<T> next, int index)
        {
            // Past the last handler, or with none registered, the final action gets the value as
            // changed so far; e.g. two handlers each adding 1 to 5 hand next a 7.
            if (index >= _delegates.Count)
            {
                next(value);
                return;
            }

            // The continuation captures index + 1, so calling it twice runs the rest of the chain
            // twice.
            _delegates[index](value, nextValue => ProcessNext(nextValue, next, index + 1));
        }
    }

    public class Processor<T1, T2>
    {
        private readonly List<HandleDelegate<T1, T2>> _delegates = new();

        public void Add(HandleDelegate<T1, T2> handleDelegate)
        {
            _delegates.Add(handleDelegate);
        }

        public void Remove(HandleDelegate<T1, T2> handleDelegate)
        {
            _delegates.Remove(handleDelegate);
        }

        public void Clear()
        {
            _delegates.Clear();
        }

        public void Process(T1 value1, T2 value2, Action<T1, T2> next)
        {
            ProcessNext(value1, value2, next, 0);
        }

        private void ProcessNext(T1 value1, T2 value2, Action<T1, T2> next, int index)
        {
            if (index >= _delegates.Count)
            {
                next(value1, value2);
                return;
            }

            _delegates[index](value1, value2,
                (nextValue1, nextValue2) => ProcessNext(nextValue1, nextValue2, next, index + 1));
        }
    }
}
