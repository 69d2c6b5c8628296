/*
 * Wraps a dice face number from 1 to 6 in a value type that compares by that number and converts
 * to and from byte.
 */
using System;

namespace Prototype.Boss.DiceBoss
{
    public readonly struct DiceFace : IEquatable<DiceFace>
    {
        /// <summary>
        /// Stored as a byte because the constructor only admits 1 to 6.
        /// </summary>
        private readonly byte _value;

        /// <summary>Face 1, the face a dice starts on; the calculator falls back to it.</summary>
        public static readonly DiceFace Right = new(1);

        public DiceFace(int value)
        {
            // Guards both the constructor and the byte conversion, so 0 or 7 throws before
            // anything is stored.
            if (value < 1 || value > 6)
                throw new ArgumentOutOfRangeException(nameof(value), "Dice face value must be between 1 and 6.");
            _value = (byte)value;
        }

        public static explicit operator byte(DiceFace face) => face._value;
        /// <summary>
        /// Goes through the constructor, so (DiceFace)(byte)7 throws.
        /// </summary>
        public static explicit operator DiceFace(byte value) => new DiceFace(value);

        public override string ToString() => _value.ToString();

        public override bool Equals(object obj)
            => obj is DiceFace other && _value == other._value;
        /// <summary>
        /// Hashes the stored number, so equal faces hash alike.
        /// </summary>
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(DiceFace left, DiceFace right) => left._value == right._value;
        public static bool operator !=(DiceFace left, DiceFace right) => left._value != right._value;

        public bool Equals(DiceFace other) => _value == other._value;
    }
}
