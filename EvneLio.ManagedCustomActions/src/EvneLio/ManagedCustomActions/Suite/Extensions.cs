/*
 * Formatting helpers for log text. One turns a time span into a coarse relative phrase such as "in
 * 3 days" or "2 hours ago". The other lists which enum members make up a combined value and shows
 * any bits no member covers in hex. Both depend only on their input.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using EvneLio.ManagedCustomActions.SuiteExtension;

namespace EvneLio.ManagedCustomActions.Suite
{

    internal static class Extensions
    {
        public static string ToFriendlyIntervalString(this TimeSpan timeSpan)
        {
            var prefix = string.Empty;
            var suffix = string.Empty;
            var result = string.Empty;
            
            if (timeSpan < TimeSpan.Zero)
            {
                suffix = " ago";
                timeSpan = timeSpan.Negate();
            }
            else if (timeSpan > TimeSpan.Zero)
                prefix = "in ";
            else
                result = "now";

            if (string.IsNullOrWhiteSpace(result))
            {
                // Years are counted in whole 365-day blocks: 800 days gives 800 / 365 = 2, so "in
                // 2 years". Exactly 365 days still reads "365 days".
                if (timeSpan.Days > 365)
                {
                    result = $"{timeSpan.Days / 365} years";
                }
                else if (timeSpan.Days > 0)
                {
                    result = $"{timeSpan.Days} days";
                }
                else if (timeSpan.Hours > 0)
                {
                    result = $"{(int)timeSpan.TotalHours} hours";
                }
                else
                {
                    // Spans under an hour show as hours, minutes and seconds.
                    result = timeSpan.ToString();
                }
            }

            return prefix + result + suffix;
        }

        public static string ToFlaggedValueString(this Enum enumValue)
        {
            var result = new System.Text.StringBuilder();
            var enumintvalue = Convert.ToInt32(enumValue);

            // Members are unboxed as int, so the enum's underlying type must be int.
            var sortedValues = Enum.GetValues(enumValue.GetType()).OfType<object>()
                .OrderByDescending(e => (int)e)
                .ToArray();
            var remainingFlags = enumintvalue;
            var first = true;
            foreach (var flag in sortedValues)
            {
                // Members are matched greedily from the largest value. With A=1, B=2, C=3, D=4 and
                // value 7, D is taken (3 left), then C (0 left), giving "D, C". A member with
                // value 0 passes this test for any remaining value, so it is appended too.
                if (((int)flag & remainingFlags) == (int)flag)
                {
                    if (!first)
                        result.Append(", ");
                    result.Append(flag);
                    first = false;
                    remainingFlags -= (int)flag;
                }
            }

            // Bits no member covers are shown in hex. With members 1, 2, 4 and value 9, only 1
            // matches and 8 is left, so the output ends with ", 0x8".
            if (remainingFlags != 0)
            {
                if (!first)
                    result.Append(", ");
                result.AppendFormat("0x{0:X}", remainingFlags);
            }

            return result.ToString();
        }
    }

}
