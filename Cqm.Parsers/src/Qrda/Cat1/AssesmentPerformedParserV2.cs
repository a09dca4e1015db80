/*
 * Turns one QRDA assessment-performed entry into an AssessmentPerformedRef. Parse treats the first
 * descendant of the given element as the assessment and reads its id, effectiveTime, author, code,
 * text and value. It passes each part to a helper parser that the constructor builds once. The
 * first RSON entryRelationship supplies the negation reason. The first other entryRelationship can
 * supply the result value, and it also replaces Result.Code after the object is built.
 */
using Cqm.Models.Qrda;
using System.Xml.Linq;
using Cqm.Services;
using Microsoft.Extensions.Logging;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class AssesmentPerformedParserV2 : EventParserBase<AssessmentPerformedRef>
    {
        /// <summary>
        /// Key and AssesmentPerformedTemplate hold the same template id, and the second is stamped
        /// on every parsed item.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.144";
        public const string AssesmentPerformedTemplate = "2.16.840.1.113883.10.20.24.3.144";

        private readonly ValueParser valueParser;
        private readonly AuthorParser authorParser;
        private readonly IdParser idParser;
        private readonly ResultParser resultParser;
        private readonly ReasonParserV3 reasonParserV3;
        private readonly EffectiveTimeParser effectiveTimeParser;

        /// <summary>
        /// The base class gets null in place of the logger, so only the helper parsers receive it.
        /// The helpers that map codes share one code set service.
        /// </summary>
        public AssesmentPerformedParserV2(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {
            this.valueParser = new ValueParser(codeSetService, logger);
            this.authorParser = new AuthorParser();
            this.idParser = new IdParser();
            this.resultParser = new ResultParser(codeSetService, logger);
            this.reasonParserV3 = new ReasonParserV3(codeSetService, logger);
            this.effectiveTimeParser = new EffectiveTimeParser();
        }

        public override AssessmentPerformedRef Parse(XElement element)
        {
            // First() throws InvalidOperationException when the element has no descendants. In
            // document order, the first descendant is the element's first child.
            var surveyElement = element.Descendants().First();
            var idElement = surveyElement.Element(Hl7V3Namespace + "id");
            var timeElement = surveyElement.Element(Hl7V3Namespace + "effectiveTime");
            var authorElement = surveyElement.Element(Hl7V3Namespace + "author");
            var codeElement = surveyElement.Element(Hl7V3Namespace + "code");
            // Only direct entryRelationship children are searched here. One with no typeCode
            // counts as non-reason, because null never equals "RSON".
            var observationElement = surveyElement.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value != "RSON")?.Element(Hl7V3Namespace + "observation");
            // A value nested in the first non-reason entryRelationship's observation wins over a value placed
            // directly on the assessment.
            var valueElement = observationElement != null ? observationElement.Element(Hl7V3Namespace + "value") : surveyElement.Element(Hl7V3Namespace + "value");

            // Descendants searches at any depth, unlike Elements above. So this may find a nested
            // entryRelationship that the value lookup did not consider.
            var negationElement = surveyElement.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value != "RSON");
            // The reason entryRelationship is also found at any depth, and only the first match is
            // parsed.
            var reasonElement = surveyElement.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value == "RSON");

            var negationInd = surveyElement.Attribute("negationInd");

            // A missing id yields three empty strings, not nulls.
            var (sourceId, ien, fileId) = idElement != null ? idParser.Parse(idElement) : (string.Empty, string.Empty, string.Empty);

            var assessmentItem = new AssessmentPerformedRef()
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = AssesmentPerformedTemplate,
                Text = surveyElement.Element(this.Hl7V3Namespace + "text")?.Value,
                ActivityCode = codeElement == null ? null : valueParser.Parse(codeElement),
                EffectiveTime = timeElement == null ? null : effectiveTimeParser.Parse(timeElement),
                AuthorDate = authorElement == null ? null : authorParser.ParseAuthorDate(authorElement),
                Result = valueElement == null ? null : resultParser.Parse(valueElement),
                Negation = negationInd?.Value == "true",
                NegationReason = reasonElement == null ? null : reasonParserV3.Parse(reasonElement),
            };

            // This runs for any non-reason entryRelationship, whether or not negationInd is set.
            if (negationElement != null)
            {
                // This expects an observation child. Without one, the chained Element call throws
                // NullReferenceException.
                var negValueElement = negationElement.Element(Hl7V3Namespace + "observation").Element(Hl7V3Namespace + "code");
                var negCodeSet = negationElement.Element(Hl7V3Namespace + "observation").Element(Hl7V3Namespace + "value");

                // Falls back to the entryRelationship's observation value only when no result was found
                // earlier; if both are missing the next assignment can fail on a null Result.
                assessmentItem.Result ??= resultParser.Parse(negCodeSet);
                var codeSet = valueParser.Parse(negValueElement);
                // The observation's code replaces any code the result parser set from the value
                // element.
                assessmentItem.Result.Code = codeSet;
            }

            return assessmentItem;
        }
    }
}
