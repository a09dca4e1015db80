/*
 * Builds a ResultActivityRef for a laboratory-test-performed observation, taking the entry's first
 * descendant as that observation. Id, code, text, effective time and result value are each passed
 * to a helper parser, and Template is always the fixed constant rather than anything read from the
 * XML. When a REFR entryRelationship exists, its first descendant supplies the result value. That
 * descendant also supplies the effective time if the observation's own effective time is missing
 * or parses to null; the Low of that fallback time is then copied onto the parsed result as
 * ResultDateTime. An sdtc:inFulfillmentOf1 id, when present, becomes FullfilmentReferenceId.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1 
{
    public class LaboratoryTestPerformedParserV4 : EventParserBase<ResultActivityRef>
    {
        /// <summary>
        /// Key and the template constant below hold the same root; only the template constant is
        /// written into Template.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.38";
        public const string LaboratoryTestPerfomedTemplate = "2.16.840.1.113883.10.20.24.3.38";

        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ResultParser resultParser;
        public LaboratoryTestPerformedParserV4(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {

            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            resultParser = new ResultParser(codeSetService, logger);
        }

        public override ResultActivityRef Parse(XElement element)
        {
            var observation = element.Descendants().First();
            var idElement = observation.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = observation.Element(Hl7V3Namespace + "effectiveTime");
            var codeElement = observation.Element(Hl7V3Namespace + "code");
            // Descendants rather than Elements, so a REFR relationship nested anywhere below the
            // observation counts, and the first one in document order is used.
            var referenceRange = observation.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "REFR");
            // With a REFR relationship the value comes only from its inner element, and the
            // observation's own value is ignored even if present; without one, the direct value
            // child is used.
            var resultElement = referenceRange != null
                ? referenceRange.Descendants().First().Element(Hl7V3Namespace + "value")
                : observation.Element(Hl7V3Namespace + "value");
            var inFulfillmentOfElement = observation.Element(SdtcNamespace + "inFulfillmentOf1");
            // Only the first sdtc:id under inFulfillmentOf1 is kept; Item1 of its parsed tuple,
            // the same slot that becomes SourceId above, is stored as FullfilmentReferenceId.
            var fullfilmentId = inFulfillmentOfElement?.Descendants(SdtcNamespace + "id").FirstOrDefault();

            string sourceId;
            string ien;
            string fileId;

            if (idElement != null)
            {
                (sourceId, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                fileId = ien = sourceId = string.Empty;
            }

            // Stays null unless the effective time comes from the REFR fallback, so a result dated
            // by the observation itself gets no ResultDateTime.
            DateTime? resultDateTime = null;
            DateRangeRef effectiveTime = (effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement));

            if (effectiveTime == null && referenceRange != null)
            {
                effectiveTimeElement = referenceRange.Descendants().First().Element(Hl7V3Namespace + "effectiveTime");
                effectiveTime = (effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement));
                // ResultDateTime takes the fallback interval's Low; if that interval has no low,
                // or no effectiveTime exists inside the reference, it stays null.
                resultDateTime = effectiveTime?.Low;
            }

            var resultActivityRef = new ResultActivityRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = LaboratoryTestPerfomedTemplate,
                Text = observation.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = codeElement == null ? null : valueParser.Parse(codeElement),
                EffectiveTime = effectiveTime,
                Result = resultElement == null ? null : resultParser.Parse(resultElement),
                FullfilmentReferenceId = fullfilmentId == null ? null : idParser.Parse(fullfilmentId).Item1
            };


            // Set after construction because ResultDateTime lives on the nested result object,
            // which exists only when a value element was found.
            if (resultActivityRef.Result is not null)
            {
                resultActivityRef.Result.ResultDateTime = resultDateTime;
            }

            return resultActivityRef;
        }
    }
}
