/*
 * Builds a MedicationRef for a discharge medication entry. The SUBJ relationship is handed to
 * MedicationActivityParserV2 for the medication details. The id parts, Template, negation and
 * reason are then overwritten from this entry: the id from the substanceAdministration and
 * negation from the outer act.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class DischargeMedicationParserV4 : EventParserBase<MedicationRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.105";

        private readonly MedicationActivityParserV2 medicationActivityParser;
        private readonly ReasonParserV3 reasonParserV3;
        private readonly IdParser idParser;

        public DischargeMedicationParserV4(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            medicationActivityParser = new MedicationActivityParserV2(codeSetService, logger);
            reasonParserV3 = new ReasonParserV3(codeSetService, logger);
            idParser = new IdParser();
        }

        public override MedicationRef Parse(XElement xElement)
        {
            // The act must be a direct child of the given element.
            var act = xElement.Element(Hl7V3Namespace + "act");

            // First throws when there is no SUBJ relationship at any depth. Each relationship
            // checked before the match needs a typeCode, because Value is read without a null
            // check.
            var xOrderElement = xElement
                .Descendants(Hl7V3Namespace + "entryRelationship")
                .First(e => e.Attribute("typeCode").Value == "SUBJ");

            // Here a missing typeCode is tolerated, and the reason is parsed whether or not the
            // act is negated.
            var reasonElement = act.Descendants(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(x => x.Attribute("typeCode")?.Value == "RSON");

            var negationAttribute = act.Attribute("negationInd");

            // Every property set below replaces whatever the medication activity parser put on the
            // result.
            var result = medicationActivityParser.Parse(xOrderElement);

            // The SUBJ relationship must hold a substanceAdministration child; only its id is
            // optional.
            var idElement = xOrderElement.Element(Hl7V3Namespace + "substanceAdministration").Element(Hl7V3Namespace + "id");
            string? source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            result.SourceId = source;
            result.IEN = ien;
            result.FileId = fileId;
            result.Template = Key;
            result.NegationReason = reasonElement == null ? null : reasonParserV3.Parse(reasonElement);
            result.Negation = negationAttribute?.Value == "true";
            return result;
        }
    }
}
