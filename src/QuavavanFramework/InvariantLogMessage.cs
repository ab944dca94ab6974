/*
 * A log line built from literal and formatted parts, in the shape of an interpolated string
 * handler. Values are formatted in the invariant culture, so numbers and vectors read the same
 * in every player's log whatever their locale.
 */
using System;
using System.Globalization;
using System.Text;

namespace NorveLin.QuavavanFramework
{
    /// <summary>
    /// A log line under construction; <see cref="ToString"/> gives the finished text.
    /// </summary>
    public struct InvariantLogMessage
    {
        private readonly StringBuilder _text;

        /// <summary>Sized for the literal characters plus a rough guess per formatted value.</summary>
        public InvariantLogMessage(int literalLength, int formattedCount)
        {
            _text = new StringBuilder(literalLength + formattedCount * 11);
        }

        public void AppendLiteral(string value) => _text.Append(value);

        /// <summary>
        /// Appends the value, through its invariant format when it has one, so "1.5" never becomes "1,5".
        /// </summary>
        public void AppendFormatted<T>(T value) =>
            _text.Append(value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString());

        public override string ToString() => _text.ToString();
    }
}
