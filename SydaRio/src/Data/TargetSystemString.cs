using System;
using System.Text.RegularExpressions;

namespace SydaRio.Data
{
    /// <summary>
    /// Describes whether a firmware is suitable for a target device based on the "ExamineTargetSystemString" string in the device's "info.xml".
    /// </summary>
    public class TargetSystemString
    {
        /// <summary>
        /// Empty TargetSystemString.
        /// </summary>
        public static readonly TargetSystemString Empty = new TargetSystemString();

        /// <summary>
        /// The instance field is created for every object, including Empty. The group captures the
        /// two or three digits inside the parentheses, so "03.01.02(123)" gives 123.
        /// </summary>
        private readonly Regex _swRegex = new Regex("[0-9][0-9]\\.[0-9][0-9]\\.[0-9][0-9]\\(([0-9]?[0-9][0-9])\\)");

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetSystemString"/> class.
        /// </summary>
        public TargetSystemString()
        {
            // This keeps OrderNumber non-null for default and Empty instances, which ToString
            // relies on.
            OrderNumber = new OrderNumber("0");
        }

        /// <summary>
        /// Device's order number.
        /// </summary>
        public OrderNumber OrderNumber { get; set; }

        /// <summary>
        /// Full xx.yy.zz(sr) firmware version of the device.
        /// </summary>
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Software release index within the software version.
        /// </summary>
        public byte SoftwareReleaseIndex
        {
            get
            {
                var match = _swRegex.Match(SoftwareVersion ?? string.Empty);
                if (!match.Success)
                {
                    return 0;
                }

                // Three digits can exceed 255, for example "(300)". TryParse then fails and 0 is
                // returned, the same result as a missing match.
                if (!byte.TryParse(match.Groups[1].Value, out byte result))
                {
                    return 0;
                }

                return result;
            }
        }

        /// <summary>
        /// Parses a whole target system string.
        /// </summary>
        /// <param name="input">The target system string.</param>
        /// <returns>A instance of <see cref="TargetSystemString"/>.</returns>
        public static TargetSystemString Parse(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Empty is one shared instance with public setters, so changing it affects every
                // caller that gets Empty.
                return Empty;
            }

            // Empty segments are dropped, so ";;A;B" parses as "A;B". Segments after the second
            // are ignored.
            var parts = input.Split(new[]
            {
                ';'
            }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return Empty;
            }

            return new TargetSystemString
            {
                OrderNumber = new OrderNumber(parts[0]),
                SoftwareVersion = parts[1],
            };
        }

        public override string ToString()
        {
            // A null SoftwareVersion is joined as an empty string, giving "<order>;".
            return string.Join(";", OrderNumber.NormalizedShort, SoftwareVersion);
        }
    }
}
