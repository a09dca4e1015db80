using MoreLinq;
using System;
using System.Collections.Generic;

namespace Extractor.Core.Domain
{
    /*
     * P1Y5 point chart review and chart documentation
     * All diagnoses that  are not mapped to SNOMED CT concepts and are on the List of 
     * diagnoses that should be used only for history or statistics are excluded (e.g., diagnoses of “health supervision for young infant 7–27 days old” and “multiparity”). 
     * https://phinvads.cdc.gov/vads/SearchUmlsCode.action?dictionary_id=119&si=2&cs=PHVS_ProblemDiagnosisAttribute_HL7_4
     Problem Diagnosis and Attribute – Exclusion Expert Rule                                  Expert Rule  431495008
    Diagnosis – Present on Admission = N PHCDC SNOMED 52 	These types of value sets are referred to as second-degree (or derived) value sets because
    they are constructed from one or more other value sets. 
    >>
= Valueset(Union([ComplicationRiskFactors, ProcessMisadventuresSurgicalMedicalCarePatient, 
CongenitalDisorders, DiabeticRetinopathy, RetinalVascularOcclusions, HypertensiveRetinopathy, NonRetinopathyEyeConditions]))
     */
    public class VPurposeOfVisit : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VPurposeOfVisit()
        {
            VisitId = string.Empty;
        }

        public DateTime? EventDateTime { get; set; }
        public Visit Visit { get; set; }

        public string VisitId { get; set; }

        public DateTime VisitDate { get; set; }

        public string PovCodeNumber { get; set; }

        public string SnomedConceptId { get; set; }

        public string PrimarySnomed { get; set; }
        public string ProblemListEntry { get; set; }
        public string LateralityAttributeQualifier { get; set; }
        public string PresentOnAdmission { get; set; }
        public string LateralitySnomedCode
        {
            get
            {
                if (string.IsNullOrEmpty(LateralityAttributeQualifier))
                    return string.Empty;

                // The qualifier is expected to be exactly two parts joined by "|". The second part
                // is the code. Any other part count gives an empty string.
                var lateralityCodes = LateralityAttributeQualifier.Split("|");

                return lateralityCodes.Length != 2 ? string.Empty : lateralityCodes[1];
            }
        }
        public List<string> PovCodes
        {
            get
            {
                // The SNOMED concept comes first, then the POV code with trailing dots removed.
                // Example: "250." becomes "250". Empty values are skipped, so the list can be
                // empty.
                var codes = new List<string>();
                if (!string.IsNullOrEmpty(SnomedConceptId))
                    codes.Add(SnomedConceptId);
                if (!string.IsNullOrEmpty(PovCodeNumber))
                    codes.Add(PovCodeNumber.TrimEnd('.'));
                return codes;
            }
        }

        public Codes SeverityCodes { get; set; }

        public bool IsPrimary()
        {
            // Primary only when the primary SNOMED value equals "63161005" exactly.
            return PrimarySnomed != null && PrimarySnomed.Equals("63161005");
        }

        /*
         *  The status flag that signifies whether a problem is active or inactive
a: Active
i:  inactive
         */
        public string StatusCode { get; set; }

        private bool IsChronic()
        {
            // Only an uppercase "A" counts, so a lowercase "a" is not chronic.
            return StatusCode == "A";
        }

        public DateTime Low => VisitDate;

        //	ChronicDiseaseConditionEpisodeStopDate
        public DateTime? High
        {
            get
            {
                // A chronic problem has no end, so High is null.
                if (IsChronic())
                    return null;
                // GetDischargeDate is called twice here. Its result is used only when it falls
                // strictly after Low, otherwise High equals Low.
                if (Visit?.GetDischargeDate() is { } highDate && highDate > Low)
                    return Visit.GetDischargeDate();
                return Low;
            }
        }

        public string FileNumber => "9000010.07";

        public string VisitServiceCategory { get; set; }
        public Provider Provider { get; set; }

        public bool IsEncounterVisit()
        {
            // Mirrors Visit.IsEncounterVisit but reads the service category copied onto this
            // record, so it works without a linked Visit.
            switch (VisitServiceCategory)
            {
                case null:
                case Visit.ServiceCategoryChartReview:
                case Visit.ServiceCategoryEvent:
                    return false;
                default:
                    return true;
            }
        }

        public override string ToString()
        {
            return $"Snomed: {SnomedConceptId}, PovCode:{PovCodeNumber}, Principal:{IsPrimary()}";
        }
    }
}
