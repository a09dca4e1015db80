/*
 * Reads the reference held in an actReference child: it returns the root attribute of that child's
 * id element, or null when that id has no root.
 */
using Cqm.Models;
using Cqm.Models.Qrda;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    [System.Obsolete]
    public class RelatedToParser
    {
        public string Parse(XElement element)
        {
            var idElement = element.ElementNS("actReference").ElementNS("id");
            return idElement.Attribute("root")?.Value;
        }
    }
}
