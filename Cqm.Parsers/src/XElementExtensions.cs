/*
 * Extension helpers for querying HL7 XML by local element name while ignoring namespaces, plus
 * shortcuts for common CDA children and template filtering. The NS helpers are the base the others
 * build on. The plural forms filter with Where. The singular ones use SingleOrDefault, so they
 * return null when nothing matches and throw when more than one child matches.
 */
using System.Xml.Linq;

namespace Cqm.Parsers
{
    public static class XElementExtensions
    {
        /// <summary>
        /// Finds act elements at any depth whose own direct templateId children include one with
        /// the given root.
        /// </summary>
        public static IEnumerable<XElement> DescendantActs(this XElement source, string rootTemplateId)
        {
            return source
                   .DescendantsNS("act")
                   .Where(e => e.ElementsNS("templateId")
                                .Any(t => t.Attribute("root")?.Value == rootTemplateId)
                   );

        }

        /// <summary>
        /// Same filter as DescendantActs, applied to observation elements.
        /// </summary>
        public static IEnumerable<XElement> DescendantObservation(this XElement source, string rootTemplateId)
        {
            return source
                   .DescendantsNS("observation")
                   .Where(e => e.ElementsNS("templateId")
                                .Any(t => t.Attribute("root")?.Value == rootTemplateId)
                   );
        }

        public static XElement ElementEntryRelationship(this XElement source)
        {
            return source.ElementNS("entryRelationship");
        }

        public static XElement ElementObservation(this XElement source)
        {
            return source.ElementNS("observation");
        }

        public static XElement ElementEffectiveTime(this XElement source)
        {
            return source.ElementNS("effectiveTime");
        }

        public static XElement ElementValue(this XElement source)
        {
            return source.ElementNS("value");
        }

        public static XElement ElementOriginalText(this XElement source)
        {
            return source.ElementNS("originalText");
        }

        /// <summary>
        /// Returns the root attribute of the first id.
        /// </summary>
        public static string GetRootId(this XElement source)
        {
            return source.ElementsNS("id").FirstOrDefault()?.Attribute("root")?.Value;
        }

        public static XAttribute AttributeIdRoot(this XElement source)
        {
            // Returns the extension attribute of the first id whose root equals this fixed OID, or
            // null when no such id exists.
            return source.ElementsNS("id").FirstOrDefault(e => e.Attribute("root")?.Value == "1.3.6.1.4.1.115")?.Attribute("extension");
        }

        public static XAttribute AttributeTemplate(this XElement source, string rootTemplateId)
        {
            // Returns the first templateId root that differs from rootTemplateId; First throws
            // when none differs, unlike ParseTemplateId in EventParserBase, which returns null.
            return source.ElementsNS("templateId").First(t => t.Attribute("root")?.Value != rootTemplateId).Attribute("root");
        }

        public static IEnumerable<XElement> ElementsNS(this XElement source, string localName)
        {
            return source.Elements().Where(e => e.Name.LocalName == localName);

        }

        public static IEnumerable<XElement> DescendantsNS(this XElement source, string localName)
        {
            return source.Descendants().Where(e => e.Name.LocalName == localName);
        }

        public static XElement ElementNS(this XElement source, string localName)
        {
            return source.Elements().SingleOrDefault(e => e.Name.LocalName == localName);
        }

        public static IEnumerable<XElement> ElementsNS(this IEnumerable<XElement> source, string localName)
        {
            // Collects matching children of every element in the sequence, in sequence order.
            return source.Elements().Where(e => e.Name.LocalName == localName);
        }

        public static XAttribute AttributeNS(this XElement source, string localName)
        {
            return source.Attributes().SingleOrDefault(e => e.Name.LocalName == localName);
        }

        public static XAttribute NullableAttributeNS(this XElement source, string localName)
        {
            // A nullFlavor attribute takes precedence over the requested one, so callers must
            // check the returned attribute's name to tell a null value from the real attribute.
            XAttribute nullAttribute = source.Attributes().SingleOrDefault(e => e.Name.LocalName == "nullFlavor");
            if (nullAttribute != null)
            {
                return nullAttribute;
            }

            return source.Attributes().SingleOrDefault(e => e.Name.LocalName == localName);
        }

        public static XElement ElementTargetSiteCode(this XElement source)
        {
            return source.ElementNS("targetSiteCode");
        }
    }
}
