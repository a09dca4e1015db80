/*
 * Turns a diagnostic study performed entry into a ResultActivityRef. It reads id, code, text, last
 * template and negation the same way the order parser does, with a reason parsed only when
 * negated. It also finds a result value, either inside a nested observation with template
 * 2.16.840.1.113883.10.20.22.4.2 or directly on the act. There is no author fallback, so
 * EffectiveTime is null when the act has no effectiveTime.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class DiagnosticStudyPerformedParserV4 : EventParserBase<ResultActivityRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.18";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ResultParser resultParser;

        public DiagnosticStudyPerformedParserV4(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            resultParser = new ResultParser(codeSetService, logger);
        }

        public override ResultActivityRef Parse(XElement element)
        {
            // First throws if the entry has no child element; that first child is treated as the
            // performed act.
            var xElement = element.Descendants().First();
            var idElement = xElement.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = xElement.Element(Hl7V3Namespace + "effectiveTime");
            var valueElement = xElement.Element(Hl7V3Namespace + "code");
            var reasonElement = xElement.Elements(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");

            var negationValue = xElement.Attribute("negationInd")?.Value;
            // The reason is parsed only when negationInd is exactly "true" and an RSON
            // relationship exists.
            var reasonRef = negationValue == "true" && reasonElement != null ? reasonParser.Parse(reasonElement) : null;

            // Unlike the reason lookup, this searches entryRelationship at any depth, and a match
            // only needs the template somewhere in its subtree. If an outer relationship wraps a
            // nested one holding that template, the outer one comes first in document order and is
            // chosen.
            var resultElement = xElement.Descendants(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Descendants(Hl7V3Namespace + "templateId")
                    .Any(t => t.Attribute("root").Value == "2.16.840.1.113883.10.20.22.4.2"));

            // A matched relationship must have a direct observation child. With no match, the
            // act's own value is used, and when that is also absent Result stays null.
            var resultValue = resultElement != null
                ? resultElement.Element(Hl7V3Namespace + "observation").Element(Hl7V3Namespace + "value")
                : xElement.Element(Hl7V3Namespace + "value");

            var template = xElement.Elements(Hl7V3Namespace + "templateId").LastOrDefault().Attribute("root").Value;

            string source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            // EffectiveTime is null when effectiveTime is absent, unlike the order parser, which
            // falls back to the author time.
            return new ResultActivityRef
            {
                SourceId = source,
                IEN = ien,
                FileId = fileId,
                Template = template,
                Text = xElement.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                Negation = negationValue == "true",
                NegationReason = reasonRef,
                Result = resultValue == null ? null : resultParser.Parse(resultValue)
            };
        }
    }
}
