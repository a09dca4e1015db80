/*
 * Turns a diagnostic study order entry into an OrderActivityRef. Parse takes the first child of
 * the given element as the order act and reads its id, code, text, last template, negation flag
 * and RSON reason. IdParser splits the id, ValueParser resolves codes, and ReasonParserV3 reads
 * the reason. The time comes from effectiveTime when present, otherwise from the author time via
 * AuthorParser.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class DiagnosticStudyOrderParserV4 : EventParserBase<OrderActivityRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.17";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ResultParser resultParser;
        private readonly AuthorParser authorParser;

        /// <summary>
        /// The logger reaches only the sub-parsers; the base class is handed null.
        /// </summary>
        public DiagnosticStudyOrderParserV4(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            resultParser = new ResultParser(codeSetService, logger);
            authorParser = new AuthorParser();
        }

        public override OrderActivityRef Parse(XElement element)
        {
            // The first descendant in document order is the first child element, and First throws
            // if the entry is empty.
            var xElement = element.Descendants().First();
            var idElement = xElement.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = xElement.Element(Hl7V3Namespace + "effectiveTime");
            var valueElement = xElement.Element(Hl7V3Namespace + "code");
            // Only direct entryRelationship children are searched, and each one checked before a
            // match must carry a typeCode attribute.
            var reasonElement = xElement.Elements(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");

            var negationValue = xElement.Attribute("negationInd")?.Value;
            // A reason is kept only for a negated order; an RSON relationship on a non-negated
            // order is ignored.
            var reason = negationValue == "true" && reasonElement != null ? reasonParser.Parse(reasonElement) : null;
            // The last templateId wins, so the entry needs at least one templateId with a root.
            var template = xElement.Elements(Hl7V3Namespace + "templateId").LastOrDefault().Attribute("root").Value;

            string source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            // The author time is parsed before effectiveTime is checked, so a malformed author
            // time throws even when effectiveTime is present and would have been used.
            var authorElement = xElement.ElementNS("author");
            var effectiveTimeRef = authorParser.Parse(authorElement);

            return new OrderActivityRef
            {
                SourceId = source,
                IEN = ien,
                FileId = fileId,
                Template = template,
                Text = xElement.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                EffectiveTime = effectiveTimeElement == null ? effectiveTimeRef : effectiveTimeParser.Parse(effectiveTimeElement),
                Negation = negationValue == "true",
                NegationReason = reason,
            };
        }
    }
}
