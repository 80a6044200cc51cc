using System;
using System.Text.RegularExpressions;

namespace SydaRio.Data
{
    /// <summary>
    /// An order number "PPP-NNNN" with an optional derivative "/DDDD-DDDD", e.g. "750-8202" or
    /// "750-8202/0025-0000". Text that is not one keeps all parts 0.
    /// </summary>
    public class OrderNumber
    {
        private static readonly Regex _regex = new Regex(@"^\s*0*(\d{1,4})\s*-\s*(\d{1,5})\s*(?:/\s*(\d{1,5})\s*-\s*(\d{1,5}))?");

        private readonly string _text;
        private readonly string _part2Text;

        public OrderNumber(string text)
        {
            _text = (text ?? "").Trim();
            var match = _regex.Match(_text);
            if (match.Success)
            {
                Part1Number = int.Parse(match.Groups[1].Value);
                _part2Text = match.Groups[2].Value;
                Part2Number = int.Parse(_part2Text);
                if (match.Groups[3].Success)
                {
                    DerivativePart1Number = int.Parse(match.Groups[3].Value);
                    DerivativePart2Number = int.Parse(match.Groups[4].Value);
                }
            }
        }

        public int Part1Number { get; private set; }

        public int Part2Number { get; private set; }

        public int DerivativePart1Number { get; private set; }

        public int DerivativePart2Number { get; private set; }

        public bool HasDerivative => DerivativePart1Number != 0 || DerivativePart2Number != 0;

        /// <summary>
        /// "PPP-NNNN", or the text itself when it is no order number.
        /// </summary>
        public string NormalizedMain => _part2Text == null ? _text : $"{Part1Number}-{_part2Text}";

        /// <summary>
        /// "PPP-NNNN/DDDD-DDDD", the derivative 0000-0000 when there is none.
        /// </summary>
        public string Normalized => _part2Text == null ? _text : $"{NormalizedMain}/{DerivativePart1Number:0000}-{DerivativePart2Number:0000}";

        /// <summary>
        /// "PPP-NNNN", with the derivative only when it is not 0000-0000.
        /// </summary>
        public string NormalizedShort => HasDerivative ? Normalized : NormalizedMain;

        public bool MainEquals(OrderNumber other)
        {
            return other != null && Part1Number == other.Part1Number && Part2Number == other.Part2Number;
        }

        public bool MainEquals(string other)
        {
            return MainEquals(new OrderNumber(other));
        }

        /// <summary>
        /// Same main part, and the same derivative unless one of the two has none.
        /// </summary>
        public bool AlmostEquals(OrderNumber other)
        {
            return MainEquals(other)
                && (!HasDerivative || !other.HasDerivative
                    || (DerivativePart1Number == other.DerivativePart1Number && DerivativePart2Number == other.DerivativePart2Number));
        }

        public override bool Equals(object obj)
        {
            return obj is OrderNumber other && string.Equals(Normalized, other.Normalized, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Normalized.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return NormalizedShort;
        }
    }
}
