/*
 * Turns an immunization administered entry into a ResultActivityRef. The first
 * substanceAdministration supplies the vaccine code from its consumable, plus the effectiveTime,
 * id parts and negation flag. A reason is parsed only for a negated entry. Template is set to Key,
 * and no Text or Result is filled in.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class ImmunizationAdministeredParserV2 : EventParserBase<ResultActivityRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.140";

        private readonly IdParser idParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly ReasonParserV3 reasonParser;

        public ImmunizationAdministeredParserV2(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            idParser = new IdParser();
            // This value parser gets a null logger, while the reason parser and the base receive
            // the supplied one.
            valueParser = new ValueParser(codeSetService, null);
            effectiveTimeParser = new EffectiveTimeParser();
            reasonParser = new ReasonParserV3(codeSetService, logger);
        }

        public override ResultActivityRef Parse(XElement xElement)
        {
            // First throws when no substanceAdministration exists at any depth.
            var xSubElement = xElement.Descendants(Hl7V3Namespace + "substanceAdministration").First();
            // A consumable is required, and the code is the first code anywhere beneath it, for
            // example inside a manufactured material.
            var valueElement = xSubElement
                .Descendants(Hl7V3Namespace + "consumable").First()
                .Descendants(Hl7V3Namespace + "code").FirstOrDefault();
            // EffectiveTimeParser reads its argument's attributes straight away, so the entry must
            // have an effectiveTime.
            var effectiveTimeElement = xSubElement.Element(Hl7V3Namespace + "effectiveTime");
            var idElement = xSubElement.Element(Hl7V3Namespace + "id");
            var reasonElement = xSubElement.Elements(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");

            var negationValue = xSubElement.Attribute("negationInd")?.Value;
            // The reason is parsed only when negationInd is exactly "true" and an RSON
            // relationship exists.
            var reasonRef = negationValue == "true" && reasonElement != null ? reasonParser.Parse(reasonElement) : null;

            string source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            return new ResultActivityRef
            {
                Template = Key,
                SourceId = source,
                IEN = ien,
                FileId = fileId,
                ActivityCode = valueParser.Parse(valueElement!),
                EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement!),
                Negation = negationValue == "true",
                NegationReason = reasonRef
            };
        }
    }
}
