/*
 * Converts an HL7 effectiveTime element into a DateRangeRef. A nullFlavor attribute gives null,
 * and a value attribute gives a point range with Low equal to High. Otherwise the first low and
 * high descendants give a range, and High stays null when high is missing or null-flavored.
 */
using System.Globalization;
using System.Xml.Linq;
using Cqm.Models.Qrda;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class EffectiveTimeParser
    {
        public DateRangeRef? Parse(XElement element)
        {
            // Attributes other than nullFlavor and value, such as an xsi:type on an interval, fall
            // through to the low/high path below.
            if (element.HasAttributes)
            {
                //<effectiveTime nullFlavor="NA"/>
                if (element.Attribute("nullFlavor") is not null) return null;

                if (element.Attribute("value") != null)
                {
                    var date = ParseDateValue(element.Attribute("value")?.Value);
                    return new DateRangeRef
                    {
                        Low = date,
                        High = date
                    };
                }
            }

            var lowElementUnCast = element.Descendants(ns + "low").FirstOrDefault();
            var highElememntUncast = element.Descendants(ns + "high").FirstOrDefault();

            // A null-flavored low discards the whole range, while a null-flavored high only leaves
            // the range open-ended.
            if (lowElementUnCast is not null && lowElementUnCast.Attribute("nullFlavor") != null) return null;

            // Unless low is null-flavored, a low child with a value attribute is required.
            var result = new DateRangeRef
            {
                Low = ParseDateValue(lowElementUnCast!.Attribute("value").Value)
            };

            if (highElememntUncast is not null && highElememntUncast.Attribute("nullFlavor") == null)
            {
                result.High = ParseDateValue(highElememntUncast.Attribute("value").Value);
            }
            else
            {
                result.High = null;
            }

            return result;
        }

        /// <summary>
        /// The HL7 v3 namespace used to find the low and high children.
        /// </summary>
        readonly XNamespace ns = "urn:hl7-org:v3";
        readonly XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Shared timestamp conversion; any text not matching Cat1R4Constants.DateTimeFormats
        /// raises FormatException.
        /// </summary>
        internal static DateTime ParseDateValue(string value) =>
            DateTime.ParseExact(value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
    }
}
