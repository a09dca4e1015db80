/*
 * Reads the time value under an author element as an exact timestamp, returned either as a bare
 * DateTime or as a DateRangeRef whose Low and High are that same instant.
 */
using System.Globalization;
using System.Xml.Linq;
using Cqm.Models.Qrda;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class AuthorParser
    {
        public DateRangeRef Parse(XElement element)
        {
            var result = new DateRangeRef();
            var timeElement = element.ElementNS("time");
            // ParseExact accepts only the Cat1R4Constants.DateTimeFormats patterns and throws
            // FormatException on any other text, so an author time must match one of them.
            result.Low = DateTime.ParseExact(timeElement.Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
            result.High = result.Low;
            return result;
        }

        public DateTime ParseAuthorDate(XElement element) =>
            DateTime.ParseExact(element.ElementNS("time").Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
    }
}
