using System.Linq;

namespace Extractor.Core.Translators;

internal static class TranslatorExtensions
{
    /// <summary>
    /// Takes a integer and fractional string and produces a double
    /// for backwards compatibility
    /// ex: "1 5/7" = 1.714..
    /// ex: "2" = 2.0
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static double? FractionalWeekStringToDouble(this string input)
    {
        // Trimming first keeps surrounding spaces out of the split and parse below.
        input = input.Trim();

        // if we have a numeratior over denonminar we migt have space
        if (input.Contains('/'))
        {
            // Expects "whole numerator/denominator". A bare fraction such as "5/7" fails the
            // integer parse and gives null.
            var result = input.Split(' ');
            var intPart = result[0];
            var parsed = int.TryParse(intPart, out var numberPart);
            if (parsed)
            {
                // The denominator is ignored and the numerator is always divided by 7, so "1 5/7"
                // gives 1 + 5/7 ≈ 1.714, and "1 3/4" gives 1 + 3/7.
                var fractionPart = double.Parse(result.Last().Split('/')[0]) / 7;
                return numberPart + fractionPart;
            }
        }
        else
        {
            // it is already a double just return it
            if (double.TryParse(input, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var doubleValue))
            {
                // Plain numbers such as "2" or "38.5" are returned as they are.
                return doubleValue;
            }
        }

        // nothing could be done, nothing to give back
        return null;
    }
}
