/*
 * Reads an HL7 id's extension, or its root when there is no extension, and splits it on colons. It
 * returns the whole id, plus the first two segments when there are at least four.
 */
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class IdParser
    {
        public (string SourceId, string Ien, string FileId) Parse(XElement element)
        {
            var id = element.Attribute("extension") != null
                ? element.Attribute("extension")?.Value
                : element.Attribute("root")?.Value;
            // Either extension or root must be present, since Split needs a non-null id.
            var idSegments = id.Split(':');
            // For example, "a:b:c:d" yields ("a:b:c:d", "a", "b"), while "a:b:c" yields ("a:b:c",
            // "", "").
            if (idSegments.Length < 4)
            {
                return (id, string.Empty, string.Empty);
            }

            return (id, idSegments[0], idSegments[1]);
        }
    }
}
