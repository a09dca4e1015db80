/*
 * Builds an AllergyIntoleranceRef from a QRDA allergy entry by reading the first observation's id
 * and effective time and taking the activity code from the first code found under its first
 * participant.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class AllergyIntoleranceParserV2 : EventParserBase<AllergyIntoleranceRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.147";
        public const string AllergyIntoleranceTemplate = "2.16.840.1.113883.10.20.24.3.147";

        private readonly IdParser idParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly ValueParser valueParser;

        public AllergyIntoleranceParserV2(
            ICodeSetService codeSetService,
            ILogger logger) : base(codeSetService, logger)
        {
            idParser = new IdParser();
            effectiveTimeParser = new EffectiveTimeParser();
            valueParser = new ValueParser(codeSetService, logger);
        }

        public override AllergyIntoleranceRef Parse(XElement element)
        {
            // First throws if no observation lies below element; later lookups search every depth
            // under this observation, so nested entries can match first.
            var document = element.Descendants(Hl7V3Namespace + "observation").First();

            var idElement = document.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = document.Descendants(Hl7V3Namespace + "effectiveTime").FirstOrDefault();
            var participantElement = document.Descendants(Hl7V3Namespace + "participant").FirstOrDefault();
            // The code comes from the participant, not from the observation's own code; with no
            // participant or no code inside it, ActivityCode stays null.
            var valueElement = participantElement == null ? null : participantElement.Descendants(Hl7V3Namespace + "code").FirstOrDefault();
            var (sourceId, ien, fileId) = idElement == null ? (string.Empty, string.Empty, string.Empty) : idParser.Parse(idElement);

            return new AllergyIntoleranceRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = AllergyIntoleranceTemplate,
                EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement),
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
            };
        }
    }
}
