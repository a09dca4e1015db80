/*
 * Maps a physical-exam-performed observation to a PhysicalExamPerformedRef, taking the entry's
 * first descendant as that observation. Its id, code, text, effective time, author date, last
 * templateId and result value are each handed to a helper parser when present. The result value
 * comes from a nested entryRelationship carrying the template root checked in Parse if one exists,
 * and otherwise from the observation's own value. NegationReason is parsed only when negationInd
 * is "true" and an RSON relationship exists. An sdtc:inFulfillmentOf1 id becomes
 * FullfilmentReferenceId.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class PhysicalExamPerformedParserV5 : EventParserBase<PhysicalExamPerformedRef>
    {
        /// <summary>
        /// Public template root exposed as Key; Template in the result comes from the observation's
        /// last templateId instead.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.59";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly IdParser idParser;
        private readonly ResultParser resultParser;
        private readonly AuthorParser authorParser;
        private readonly EffectiveTimeParser effectiveTimeParser;

        public PhysicalExamPerformedParserV5(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {

            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            resultParser = new ResultParser(codeSetService, logger);
            authorParser = new AuthorParser();
        }
        public override PhysicalExamPerformedRef Parse(XElement element)
        {
            // First descendant in document order; First throws if the entry has no child elements.
            var observation = element.Descendants().First();
            var idElement = observation.Element(Hl7V3Namespace + "id");
            var codeElement = observation.Element(Hl7V3Namespace + "code");
            // Only direct entryRelationship children are searched for RSON, while the result
            // lookup below searches at any depth.
            var reasonElement = observation.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            var effectiveTimeElement = observation.Element(Hl7V3Namespace + "effectiveTime");
            var negationInd = observation.Attribute("negationInd")?.Value;
            // Example: negationInd "false" with an RSON relationship still yields a null reason,
            // and "true" without one also yields null, though Negation is then true.
            var reason = negationInd == "true" && reasonElement != null ? reasonParser.Parse(reasonElement) : null;
            // Picks the first entryRelationship at any depth that has a templateId, also at any
            // depth under it, whose root equals the literal.
            var resultEntry = observation.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Descendants(Hl7V3Namespace + "templateId").Any(t => t.Attribute("root").Value == "2.16.840.1.113883.10.20.22.4.2"));
            // Example: if the matched relationship's observation has no value, Result is null even
            // when the outer observation has one, because the outer value is only used when no
            // matching relationship exists.
            var value = resultEntry != null ? resultEntry.Element(Hl7V3Namespace + "observation").Element(Hl7V3Namespace + "value") : observation.Element(Hl7V3Namespace + "value");
            // The author date is parsed into AuthorDate on its own and never replaces
            // EffectiveTime, unlike in the laboratory order parser.
            var author = observation.Element(Hl7V3Namespace + "author");
            var inFulfillmentOfElement = observation.Element(SdtcNamespace + "inFulfillmentOf1");
            var fullfilmentId = inFulfillmentOfElement?.Descendants(SdtcNamespace + "id").FirstOrDefault();

            // The root of the last listed templateId is the one stored as Template.
            var template = observation.Elements(Hl7V3Namespace + "templateId").LastOrDefault().Attribute("root").Value;

            string sourceId;
            string ien;
            string fileId;

            // A missing id gives empty strings for all three identifiers.
            if (idElement != null)
            {
                (sourceId, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                fileId = ien = sourceId = string.Empty;
            }

            return new PhysicalExamPerformedRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = template,
                Text = observation.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = codeElement == null ? null : valueParser.Parse(codeElement),
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                AuthorDate = author != null ? authorParser.ParseAuthorDate(author) : null,
                Negation = negationInd == "true",
                NegationReason = reason,
                Result = value == null ? null : resultParser.Parse(value),
                FullfilmentReferenceId = fullfilmentId == null ? null : idParser.Parse(fullfilmentId).Item1
            };
        }
    }
}
