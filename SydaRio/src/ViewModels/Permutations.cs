/*
 * Expands text segments into the integer values they stand for, and formats such values as hex
 * strings of at least two digits. A segment is a single decimal or hex number, or a "*" wildcard
 * covering 1 to 254. In the limited form it can also be a bracketed range, or a decimal prefix
 * followed by a bracketed range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaRio.ViewModels
{
	public static class Permutations
	{
		public static IEnumerable<int> GetPermutations(string segment)
		{
			int value;
			// Decimal is tried before hex, so "10" yields 10 while "1a" parses only as hex and
			// yields 26; any other text except "*" yields nothing.
			if (Int32.TryParse(segment, out value))
			{
				yield return value;
			}

			else if (Int32.TryParse(segment, System.Globalization.NumberStyles.HexNumber, null, out value))
			{
				yield return value;
			}

			else if (segment == "*")
			{
				// The wildcard yields 1 through 254; 0 and 255 are excluded.
				for (int i = 1; i < 255; i++)
					yield return i;
			}
		}

		public static IEnumerable<int> GetLimitedPermutations(string segment, bool isHex)
		{
			int value;
			// isHex chooses exactly one base for a plain number: "10" yields 16 when isHex is
			// true.
			if (!isHex && Int32.TryParse(segment, out value))
			{
				yield return value;
			}

			else if (isHex && Int32.TryParse(segment, System.Globalization.NumberStyles.HexNumber, null, out value))
			{
				yield return value;
			}

			else
			{
				int firstBracket = segment.IndexOf("[");
				int lastBracket = segment.IndexOf("]");
				// The range form must begin with the bracket: "[3-7]" yields 3, 4, 5, 6, 7 in the
				// base isHex selects.
				if (firstBracket != -1 && firstBracket == 0)
				{
					string[] firstArray = GetRangeParts(segment, firstBracket, lastBracket);
					string first = firstArray[0];
					string last = firstArray[1];

					int firstValue, lastValue;
					if (!isHex)
					{
						firstValue = Int32.Parse(first);
						lastValue = Int32.Parse(last);
					}
					else
					{
						firstValue = Int32.Parse(first, System.Globalization.NumberStyles.HexNumber);
						lastValue = Int32.Parse(last, System.Globalization.NumberStyles.HexNumber);
					}

					if (firstValue == lastValue)
					{
						yield return firstValue;
						yield break;
					}

					// When the low bound exceeds the high bound, nothing is yielded.
					for (int i = firstValue; i < lastValue + 1; i++)
						yield return i;
				}

				else if (firstBracket != -1 && firstBracket > 0)
				{
					// The prefix form joins a decimal prefix to each value of a decimal range,
					// regardless of isHex: "1[0-3]" yields 10, 11, 12, 13. A non-numeric prefix
					// yields nothing.
					string firstValue = segment.Substring(0, firstBracket);
					if (Int32.TryParse(firstValue, out value))
					{
						string[] firstArray = GetRangeParts(segment, firstBracket, lastBracket);
						string first = firstArray[0];
						string last = firstArray[1];
						int start = Int32.Parse(first);
						int end = Int32.Parse(last);
						for (int i = start; i < end + 1; i++)
						{
							string test = String.Format("{0}{1}", firstValue, i);
							yield return Int32.Parse(test);
						}
					}
				}
			}
		}

		public static IEnumerable<string> GetHexPermutations(IEnumerable<int> values)
		{
			if (values.Count() > 0)
			{
				// transformation to hexadecimal
				foreach (var value in values)
					yield return String.Format("{0:x2}", Convert.ToUInt32(value));
			}
		}

		/// <summary>
		/// Returns 254 for the wildcard, the values GetPermutations yields for it; every other
		/// segment counts as 1.
		/// </summary>
		public static uint GetPermutationCount(string segment)
		{
			uint value;
			if (uint.TryParse(segment, out value))
			{
				return 1;
			}
			if (segment == "*")
			{
				return 254;
			}
			return 1;
		}

		private static string[] GetRangeParts(string segment, int firstBracket, int lastBracket)
		{
			// For "[3-7]" with brackets at 0 and 4, the inner text is "3-7", the dash is at 1, and
			// the parts are "3" and "7".
			var group = segment.Substring(firstBracket + 1, lastBracket - firstBracket - 1);
			var split = group.IndexOf("-");
			return new[] { group.Substring(0, split), group.Substring(split + 1) };
		}
	}
}
