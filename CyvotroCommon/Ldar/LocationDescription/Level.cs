using System;
using System.Globalization;

namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// A level (storey) of a structure: 0 is none, <see cref="Ground"/> is 1, higher numbers go up and
    /// <see cref="Top"/> is the top level. The text is "", "Ground", "Top" or the number.
    /// </summary>
    public readonly struct Level : IEquatable<Level>
    {
        private readonly int _value;

        private Level(int value)
        {
            _value = value;
        }

        public static Level Ground { get; } = new Level(1);

        public static Level Top { get; } = new Level(int.MaxValue);

        public static explicit operator Level(int value)
        {
            return new Level(value);
        }

        /// <summary>Steps the level up (or down); <see cref="Top"/> stays the top.</summary>
        public static Level operator +(Level level, int steps)
        {
            if (level == Top)
            {
                return Top;
            }
            return new Level((int)Math.Min(int.MaxValue, (long)level._value + steps));
        }

        public static bool operator ==(Level left, Level right)
        {
            return left._value == right._value;
        }

        public static bool operator !=(Level left, Level right)
        {
            return left._value != right._value;
        }

        /// <summary>Reads the text <see cref="ToString"/> gives (names ignoring case); blank is no level.</summary>
        /// <exception cref="FormatException">The text is no level.</exception>
        public static Level Parse(string text)
        {
            if (!TryParse(text, out var level))
            {
                throw new FormatException($"'{text}' is not a level.");
            }
            return level;
        }

        public static bool TryParse(string text, out Level level)
        {
            var trimmed = text?.Trim() ?? string.Empty;
            level = default;
            if (trimmed.Length == 0)
            {
                return true;
            }
            if (string.Equals(trimmed, nameof(Top), StringComparison.OrdinalIgnoreCase))
            {
                level = Top;
                return true;
            }
            if (string.Equals(trimmed, nameof(Ground), StringComparison.OrdinalIgnoreCase))
            {
                level = Ground;
                return true;
            }
            if (int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            {
                level = new Level(value);
                return true;
            }
            return false;
        }

        public bool Equals(Level other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return obj is Level other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _value;
        }

        public override string ToString()
        {
            if (_value == 0)
            {
                return string.Empty;
            }
            if (this == Top)
            {
                return nameof(Top);
            }
            return this == Ground ? nameof(Ground) : _value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
