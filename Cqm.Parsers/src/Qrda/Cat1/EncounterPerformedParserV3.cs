/*
 * Turns a performed encounter entry into an EncounterRef. It reads code, modifier, effectiveTime,
 * the sdtc discharge disposition, participants and id parts from the first encounter element. It
 * also reads two kinds of direct entryRelationship children. Diagnosis relationships each give an
 * EncounterDiagnosisRef with an optional rank and present-on-admission code. The first
 * encounter-class relationship sets EncounterClass and marks the encounter virtual when its code
 * is "VR". Template is always EncounterPerformedTemplate.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class EncounterPerformedParserV3 : EventParserBase<EncounterRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.22.4.49";
        /// <summary>
        /// The template written to every result, which differs from the Key value.
        /// </summary>
        private const string EncounterPerformedTemplate = "2.16.840.1.113883.10.20.24.3.23";
        private const string DiagnosisTemplate = "2.16.840.1.113883.10.20.24.3.168";
        private const string EncounterClassTemplate = "2.16.840.1.113883.10.20.24.3.171";

        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ParticipantParser participantParser;
        /// <summary>
        /// Namespace for the dischargeDispositionCode element, which does not live in the HL7 v3
        /// namespace.
        /// </summary>
        private readonly XNamespace sdtc = "urn:hl7-org:sdtc";

        public EncounterPerformedParserV3(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            participantParser = new ParticipantParser(codeSetService, logger);
        }

        public override EncounterRef Parse(XElement element)
        {
            var encounterElement = element.Descendants(Hl7V3Namespace + "encounter").First();
            var valueElement = encounterElement.Element(Hl7V3Namespace + "code");
            // The modifier is the first value element anywhere under code, for example inside a
            // qualifier. It is null when there is no code or no such value.
            var modifierElement = valueElement?.Descendants(Hl7V3Namespace + "value").FirstOrDefault();
            var effectiveTimeElement = encounterElement.Element(Hl7V3Namespace + "effectiveTime");
            var dischargeDispositionCodeElement = encounterElement.Element(sdtc + "dischargeDispositionCode");
            var participants = encounterElement.Elements(Hl7V3Namespace + "participant");
            var idElement = encounterElement.Element(Hl7V3Namespace + "id");
            // Only direct relationships are considered, but the diagnosis template may appear
            // anywhere inside them. Every templateId inspected must carry a root attribute.
            var diagnosisElements = encounterElement.Elements(Hl7V3Namespace + "entryRelationship")
                .Where(e => e.Descendants(Hl7V3Namespace + "templateId").FirstOrDefault(t => t.Attribute("root").Value == DiagnosisTemplate) != null);

            var encounterDiangoses = new List<EncounterDiagnosisRef>();
            foreach (var diagnosisElement in diagnosisElements)
            {
                // Rank and present-on-admission are found in relationships nested at any depth
                // inside the diagnosis, each one identified by its own template.
                var rankElement = diagnosisElement
                    .Descendants(Hl7V3Namespace + "entryRelationship")
                    .FirstOrDefault(e => e.Descendants(Hl7V3Namespace + "templateId").FirstOrDefault(t => t.Attribute("root").Value == "2.16.840.1.113883.10.20.24.3.166") != null);


                var presentOnAdmissionElement = diagnosisElement
                    .Descendants(Hl7V3Namespace + "entryRelationship")
                    .FirstOrDefault(e => e.Descendants(Hl7V3Namespace + "templateId").FirstOrDefault(t => t.Attribute("root").Value == "2.16.840.1.113883.10.20.24.3.169") != null);

                // Rank is 0 when absent. Otherwise it is the integer in the first value's value
                // attribute, so value="2" gives 2, and non-numeric text throws FormatException.
                // PresentOnAdmission keeps the raw code string. The diagnosis code comes from the
                // relationship's direct observation, which must exist.
                encounterDiangoses.Add(new EncounterDiagnosisRef
                {
                    Rank = rankElement == null ? 0 : int.Parse(rankElement
                        .Descendants(Hl7V3Namespace + "value")
                        .First()
                        .Attribute("value")
                        .Value),
                    PresentOnAdmission = presentOnAdmissionElement == null ? null : presentOnAdmissionElement
                        .Descendants(Hl7V3Namespace + "value")
                        .First()
                        .Attribute("code")
                        .Value,
                    ActivityCode = valueParser.Parse(diagnosisElement.Element(Hl7V3Namespace + "observation").Element(Hl7V3Namespace + "value"))
                });
            }


            // An encounter without a class relationship stays non-virtual with a null
            // EncounterClass.
            var virtualEncounter = false;
            CodeSetRef encounterClassCode = null;

            // Only the first encounter-class relationship is used; any later ones are ignored.
            var encounterClassElement = encounterElement.Elements(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Descendants(Hl7V3Namespace + "templateId").FirstOrDefault(t => t.Attribute("root").Value == EncounterClassTemplate) != null);
            if (encounterClassElement != null)
            {
                // The class code is the direct code child of the first act anywhere inside that
                // relationship.
                var classCode = encounterClassElement.Descendants(Hl7V3Namespace + "act").FirstOrDefault()
                    ?.Element(Hl7V3Namespace + "code");
                if (classCode != null)
                {
                    encounterClassCode = valueParser.Parse(classCode);
                    if (encounterClassCode != null)
                    {
                        // The comparison is exact and case-sensitive. Any other code, such as
                        // "AMB", still sets EncounterClass but leaves Virtual false.
                        if (encounterClassCode.Code == "VR")
                        {
                            virtualEncounter = true;
                        }
                    }
                }
            }

            // Participants keep their document order.
            var participantList = new List<ParticipantRef>();

            foreach (var participantElement in participants)
            {
                participantList.Add(participantParser.Parse(participantElement));
            }

            string source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            var result = new EncounterRef
            {
                SourceId = source,
                IEN = ien,
                FileId = fileId,
                Template = EncounterPerformedTemplate,
                Text = encounterElement.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                Modifier = modifierElement == null ? null : valueParser.Parse(modifierElement),
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                DischargeCode = dischargeDispositionCodeElement == null ? null : valueParser.Parse(dischargeDispositionCodeElement),
                Participants = participantList,
                Diagnosis = encounterDiangoses,
                Virtual = virtualEncounter,
                EncounterClass = encounterClassCode
            };

            return result;
        }
    }
}
