/*
 * Builds an InterventionPerformedRef from a QRDA intervention entry. The first child element of
 * the given element supplies id, code, text, effective time, author time and the negation flag. An
 * entryRelationship with typeCode RSON supplies the negation reason. Lookups here use direct
 * children only, so nested effectiveTime or code elements are not picked up.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class InterventionPerformedParserV2 : EventParserBase<InterventionPerformedRef>
    {
        /// <summary>
        /// Key and InterventionPerformedTemplate differ; the parsed record's Template always gets
        /// InterventionPerformedTemplate, never Key.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.22.4.12";

        public const string InterventionPerformedTemplate = "2.16.840.1.113883.10.20.24.3.32";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly AuthorParser authorParser;

        public InterventionPerformedParserV2
        (
            ICodeSetService codeSetService,
            ILogger logger
        ) : base(codeSetService, null)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            authorParser = new AuthorParser();
        }

        public override InterventionPerformedRef Parse(XElement element)
        {
            // Descendants().First() yields the first child element in document order, whatever its
            // name, and throws when element has no children.
            var document = element.Descendants().First();

            var idElement = document.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = document.Element(Hl7V3Namespace + "effectiveTime");
            var reasonElement = document.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            var authorElement = document.Element(Hl7V3Namespace + "author");
            var negationInd = (document.Attribute("negationInd"))?.Value;

            // The reason is parsed whenever an RSON entry exists, even when negationInd is absent
            // or false.
            var reasonRef = reasonElement == null ? null : reasonParser.Parse(reasonElement);

            var valueElement = document.Element(Hl7V3Namespace + "code");

            var (sourceId, ien, fileId) = idElement == null ? (string.Empty, string.Empty, string.Empty) : idParser.Parse(idElement);

            return new InterventionPerformedRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = InterventionPerformedTemplate,
                Text = document.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                AuthorDate = authorElement == null ? null : authorParser.ParseAuthorDate(authorElement),
                Negation = negationInd == "true",
                NegationReason = reasonRef
            };
        }

    }
}
