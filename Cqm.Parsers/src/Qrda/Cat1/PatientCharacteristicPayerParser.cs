/*
 * Reads a patient-characteristic payer observation into a PayerRef, taking the first descendant of
 * the entry as that observation. Its id, effectiveTime and value are each parsed only when present
 * and are otherwise left null. The payer code comes from the value element, not from code, and
 * Template is always the fixed constant.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class PatientCharacteristicPayerParser : EventParserBase<PayerRef>
    {
        /// <summary>
        /// Both constants hold the same root; only the template constant is written to the result.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.55";
        public const string CharactaristicPayerTemplate = "2.16.840.1.113883.10.20.24.3.55";

        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ValueParser valueParser;
        public PatientCharacteristicPayerParser(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {

            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            valueParser = new ValueParser(codeSetService, logger);
        }

        public override PayerRef Parse(XElement element)
        {
            var observation = element.Descendants().First();
            // Only the first part of the parsed id is kept as SourceId, and a missing id gives
            // null here rather than the empty strings used by the other entry parsers.
            var idElement = observation.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = observation.Element(Hl7V3Namespace + "effectiveTime");
            var valueElement = observation.Element(Hl7V3Namespace + "value");


            return new PayerRef
            {
                SourceId = idElement == null ? null : idParser.Parse(idElement).Item1,
                Template = CharactaristicPayerTemplate,
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                ActivityCode = (valueElement == null ? null : valueParser.Parse(valueElement))
            };
        }
    }
}
