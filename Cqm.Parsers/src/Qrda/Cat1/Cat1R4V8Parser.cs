/*
 * Parses a QRDA Category I XML document into a Cat1RootRef. The patient, the providers and the
 * document id are read first. Entries in the patient data section are then handed to event parsers
 * chosen by templateId root. Each resulting event is sorted into a typed collection on the result.
 * The root-to-parser map is filled once in the constructor, and its parser instances are reused
 * for every entry in every Parse call.
 */
using Cqm.Models.Qrda;
using Cqm.Parsers;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4V8Parser : ParserBase
    {
        /// <summary>
        /// Shared with every registered event parser and with the provider loader that each Parse
        /// call creates.
        /// </summary>
        private readonly ICodeSetService codeSetService;
        /// <summary>
        /// Maps a templateId root to the parser for entries that carry it. RegisterParsers fills it
        /// once, and Dictionary.Add throws on a repeated key, so each root can be registered only
        /// once.
        /// </summary>
        private readonly Dictionary<string, IEventParserBase> parsers;
        private readonly Cat1R4Patient patientParser;

        /// <summary>
        /// Namespace used to find section elements and their templateId children in ParseQRDABody.
        /// </summary>
        protected readonly XNamespace Hl7Namespace = (XNamespace)"urn:hl7-org:v3";

        private const string EComponent = "component";

        private const string ESection = "section";

        private const string ETemplateId = "templateId";

        private const string ARoot = "root";

        /// <summary>
        /// templateId root that marks the section whose entries are parsed.
        /// </summary>
        private const string VPatientDataSection = "2.16.840.1.113883.10.20.17.2.4";

        public Cat1R4V8Parser(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
            this.patientParser = new Cat1R4Patient();
            parsers = new Dictionary<string, IEventParserBase>();
            // Must run after the dictionary above is created, because it adds to it.
            RegisterParsers();
        }


        /// <summary>
        /// XElement.Load throws if the file cannot be read or is not well-formed XML; the loaded
        /// root is then handled by the XElement overload.
        /// </summary>
        public Cat1RootRef Parse(string filePath)
        {
            var xDocument = XElement.Load(filePath);
            return Parse(xDocument);
        }

        public Cat1RootRef Parse(XElement xElement)
        {
            var doc = new Cat1RootRef();
            // The patient is loaded before the loop below because payer events are added to
            // doc.Patient.Payers, not to a top-level list.
            doc.Patient = this.patientParser.LoadPatient(xElement);

            // A new provider loader is created on each call and writes providers straight into
            // doc.
            var cat1R4Provider = new Cat1R4Provider(codeSetService);
            cat1R4Provider.LoadProviders(doc, xElement);

            // SourceId is the root attribute of the document-level id element.
            doc.SourceId = xElement.ElementNS("id").Attribute("root").Value;

            // Only the first component element found is passed on, and the section search runs
            // within it.
            var element = xElement.DescendantsNS("component").FirstOrDefault();

            // ParseQRDABody yields lazily, so entries are parsed while the loop below enumerates
            // them.
            var events = ParseQRDABody(element);

            // Each event goes to the first collection whose type test it passes, and continue
            // skips the remaining tests; an event that passes none is dropped. Order matters for
            // any type that would pass more than one test. The ActivityRef test comes last, so it
            // never takes a type already matched above.
            foreach (var item in events)
            {
                if (item is DiagnosisRef diagnosis)
                {
                    doc.Diagnosis.Add(diagnosis);
                    continue;
                }

                if (item is EncounterRef encounterRef)
                {
                    doc.Encounters.Add(encounterRef);
                    continue;
                }

                if (item is AllergyIntoleranceRef allergy)
                {
                    doc.AllergyIntoleranceActivities.Add(allergy);
                    continue;
                }

                // Adverse events share the Activities list with plain ActivityRef items added at
                // the end of the loop.
                if (item is AdverseEventRef adverseEvent)
                {
                    doc.Activities.Add(adverseEvent);
                    continue;
                }

                if (item is InterventionPerformedRef interventionPerformedRef)
                {
                    doc.InterventionPerformed.Add(interventionPerformedRef);
                    continue;
                }

                if (item is CommunicationRef communicationRef)
                {
                    doc.Communications.Add(communicationRef);
                    continue;
                }

                if (item is SymptomRef symptomRef)
                {
                    doc.Symptoms.Add(symptomRef);
                    continue;
                }

                if (item is MedicationRef medicationRef)
                {
                    // Medications are kept unique by SourceId. If two entries both yield SourceId
                    // "M1", only the first is added and the second is skipped.
                    if (doc.Medications.Any(m => m.SourceId == medicationRef.SourceId)) continue;
                    doc.Medications.Add(medicationRef);
                    continue;
                }

                if (item is PayerRef payerRef)
                {
                    doc.Patient.Payers.Add(payerRef);
                    continue;
                }

                if (item is PhysicalExamPerformedRef physicalExamPerformed)
                {
                    doc.PhysicalExamsPerformed.Add(physicalExamPerformed);
                    continue;
                }

                if (item is AssessmentPerformedRef assessmentPerformedRef)
                {
                    doc.AssessmentPerformed.Add(assessmentPerformedRef);
                    continue;
                }

                if (item is OrderActivityRef orderActivityRef)
                {
                    doc.OrderActivities.Add(orderActivityRef);
                    continue;
                }

                if (item is ProcedureRef procedureRef)
                {
                    doc.Procedures.Add(procedureRef);
                    continue;
                }
                // Device orders land here too, because DeviceOrderParserV4 returns
                // ResultActivityRef.
                if (item is ResultActivityRef resultActivityRef)
                {
                    doc.ResultActivities.Add(resultActivityRef);
                    continue;
                }
                if (item is ActivityRef activityRef)
                {
                    doc.Activities.Add(activityRef);
                    continue;
                }
            }

            return doc;
        }

        /// <summary>
        /// Chooses one section inside the given element and returns the events parsed from its
        /// entries.
        /// </summary>
        private IEnumerable<EventRef> ParseQRDABody(XElement element)
        {
            // Only the patient data section (or, if none is marked, the last section) is parsed;
            // entries in any other section are ignored.
            var sections = element.Descendants(Hl7Namespace + ESection);
            // Sections are searched in document order, so when several carry the marker the first
            // one is used.
            var section = sections.FirstOrDefault(s => s.Elements(Hl7Namespace + ETemplateId)
                    .Any(t => t.Attribute(ARoot)?.Value == VPatientDataSection))
                ?? sections.Last();
            return ParsePatientDataSection(section);
        }

        /// <summary>
        /// Yields one event for each entry whose first child has a registered templateId root;
        /// entries with no such root yield nothing.
        /// </summary>
        private IEnumerable<EventRef> ParsePatientDataSection(XElement element)
        {
            foreach (var entry in element.DescendantsNS("entry"))
            {
                // Templates are read from the entry's first descendant, which is its first child
                // element, not from the entry itself.
                var templates = entry.Descendants().First().ElementsNS(ETemplateId).Select(t => t.Attribute("root")?.Value);
                var parser = LookupParser(templates);
                if (parser != null)
                {
                    // The chosen parser receives the whole entry and locates its own inner
                    // element.
                    yield return parser.Parse(entry);
                }
            }
        }

        /// <summary>
        /// Returns the parser for the first registered root, in the element's own templateId order,
        /// or null when none is registered. For example, the roots [an unregistered root,
        /// "2.16.840.1.113883.10.20.24.3.137"] give the DiagnosisParserV3 instance.
        /// </summary>
        private IEventParserBase LookupParser(IEnumerable<string> templates)
        {
            return templates.Where(template => parsers.ContainsKey(template)).Select(template => parsers[template]).FirstOrDefault();
        }

        /// <summary>
        /// Each parser is built once here with the shared code set service and a null logger. Keys
        /// must be distinct because Dictionary.Add throws on a duplicate. Where a parser exposes a
        /// Key constant, the string used here matches it.
        /// </summary>
        private void RegisterParsers()
        {
            parsers.Add("2.16.840.1.113883.10.20.24.3.137", new DiagnosisParserV3(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.138", new SymptomParserV3(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.132", new EncounterOrderParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.49", new EncounterPerformedParserV3(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.134", new EncounterRecommendedParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.147", new AllergyIntoleranceParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.146", new AdverseEventParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.130", new DeviceOrderParserV4(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.18", new DiagnosticStudyPerformedParserV4(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.17", new DiagnosticStudyOrderParserV4(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.59", new PhysicalExamPerformedParserV5(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.14", new ProcedurePerformedParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.16", new MedicationActivityParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.105", new DischargeMedicationParserV4(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.42", new PlannedMedicationActivityParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.12", new InterventionPerformedParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.39", new PlannedActParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.144", new AssesmentPerformedParserV2(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.156", new CommunicationPerformedParser(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.38", new LaboratoryTestPerformedParserV4(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.37", new LaboratoryTestOrderParserV4(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.22.4.79", new DeceasedObservationParserV3(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.55", new PatientCharacteristicPayerParser(codeSetService, null));
            parsers.Add("2.16.840.1.113883.10.20.24.3.140", new ImmunizationAdministeredParserV2(codeSetService, null));
        }
    }
}
