/*
 * Decides population membership, age stratum, exclusion and numerator for one patient in a
 * colorectal screening measure over a measurement period. PatientPopulation creates the private
 * query object and stores it in Query. Both DenominatorExclusion and Numerator read that object,
 * so PatientPopulation must be called first for each patient. The query fixes three look-back
 * windows at construction, each running from some years before the period start to the period end.
 * Each screening property pairs one value set with one of those windows or with the period itself.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS130v13Population1Evaluator : LogicEvaluator
    {
        const string DiagnosticStudyPerformed_CTColonography = "2.16.840.1.113883.3.464.1003.108.12.1038";
        const string Diagnosis_MalignantNeoplasmofColon = "2.16.840.1.113883.3.464.1003.108.12.1001";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
        const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        const string LaboratoryTestPerformed_FecalOccultBloodTestFOBT = "2.16.840.1.113883.3.464.1003.198.12.1011";
        const string LaboratoryTestPerformed_sDnaFitTest = "2.16.840.1.113883.3.464.1003.108.12.1039";
        const string ProcedurePerformed_Colonoscopy = "2.16.840.1.113883.3.464.1003.108.12.1020";
        const string ProcedurePerformed_FlexibleSigmoidoscopy = "2.16.840.1.113883.3.464.1003.198.12.1010";
        const string ProcedurePerformed_TotalColectomy = "2.16.840.1.113883.3.464.1003.198.12.1019";
        /// <summary>
        /// Stratum labels registered in the constructor and assigned in PatientPopulation; both
        /// places use these same constants.
        /// </summary>
        const string Stratum1 = "Stratum 1";
        const string Stratum2 = "Stratum 2";
        /// <summary>
        /// Set by PatientPopulation and read by DenominatorExclusion and Numerator for the current
        /// patient.
        /// </summary>
        CMS130v13Query? Query;
        public CMS130v13Population1Evaluator()
        {
            Name = "Population1";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }
        public override void DenominatorExclusion(
            MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Any single condition excludes: hospice, a colon cancer diagnosis, a total colectomy,
            // either frailty condition, or palliative care.
            if (patient.HasHospice(period) || 
                Query.HasMalignantNeoplasm ||
                Query.HasTotalColectomyPerformed ||
                patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period) ||
                patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period) ||
                patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion();
            }
        }

        public override void Numerator(
            MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // One screening of any of the five kinds is enough, and each property applies its own
            // window. Because || short-circuits, the order here only decides how many lists are
            // scanned before the first true result.
            if (Query.FecalOccultBloodTestPerformed ||
                Query.StoolDnaWithFitTestPerformed ||
                Query.FlexibleSigmoidoscopyPerformed ||
                Query.CtColonographyPerformed ||
                Query.ColonoscopyPerformed)
            {
                result.SetNumerator();
            }
        }

        public override void PatientPopulation(
            MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS130v13Query(patient, period);
            // Patients failing the age or encounter test return before any stratum is set, so only
            // population members get a stratum.
            if (patient.AgeAtEnd(period).Between(46, 75) &&
                Query.QualifyingEncounters.Count != 0)
            {
                result.SetPatientPopulation();
            }
            else
            {
                return;
            }

            // An age at end of 47 lands in Stratum 1, while an age of 60 fails this check and
            // falls through to Stratum 2. This check uses AgeAtEndBetween rather than
            // AgeAtEnd(...).Between as above.
            if (patient.AgeAtEndBetween(period, 46, 49))
            {
                result.SetStratum(Stratum1);
                return;
            }

            result.SetStratum(Stratum2);
        }

        private class CMS130v13Query : EncounterQuery
        {
            /// <summary>
            /// Holds the same period passed to the base. Only HasMalignantNeoplasm reads it, and
            /// the other properties use the base _period.
            /// </summary>
            private MeasurementPeriod fop;

            public CMS130v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
                fop = period;
                // For a period starting on day D of year Y, the windows begin on day D of Y-2, Y-4
                // and Y-9, and all of them end at the period end.
                PeriodAndTwoYearsPrior = new DateRangeRef(period.EffectiveTime.Low.AddYears(-2), period.EffectiveTime.High);
                PeriodAndFourYearsPrior = new DateRangeRef(period.EffectiveTime.Low.AddYears(-4), period.EffectiveTime.High);
                PeriodAndNineYearsPrior = new DateRangeRef(period.EffectiveTime.Low.AddYears(-9), period.EffectiveTime.High);
            }

            /// <summary>
            /// Colonoscopy counts over the widest window, nine years before the period start.
            /// Negated records are skipped, and the procedure's end must fall within the window.
            /// </summary>
            public bool ColonoscopyPerformed => _patient.ProceduresPerformed.Any(pp =>
                !pp.Negation &&
                pp.HasActivity(ProcedurePerformed_Colonoscopy) &&
                pp.EndsDuring(PeriodAndNineYearsPrior));

            /// <summary>
            /// CT colonography and flexible sigmoidoscopy share the four-year window.
            /// </summary>
            public bool CtColonographyPerformed => _patient.DiagnosticStudyPerformed.Any(dsp =>
                !dsp.Negation &&
                dsp.HasActivity(DiagnosticStudyPerformed_CTColonography) &&
                dsp.EndsDuring(PeriodAndFourYearsPrior));

            /// <summary>
            /// A fecal occult blood test counts only within the measurement period itself and only
            /// when a result is present. Here the whole record is checked with During rather than
            /// EndsDuring.
            /// </summary>
            public bool FecalOccultBloodTestPerformed => _patient.LaboratoryTestPerformed.Any(ltp =>
                !ltp.Negation &&
                ltp.HasActivity(LaboratoryTestPerformed_FecalOccultBloodTestFOBT) &&
                ltp.Result != null &&
                ltp.During(_period));

            public bool FlexibleSigmoidoscopyPerformed => _patient.ProceduresPerformed.Any(pp =>
                !pp.Negation &&
                pp.HasActivity(ProcedurePerformed_FlexibleSigmoidoscopy) &&
                pp.EndsDuring(PeriodAndFourYearsPrior));

            /// <summary>
            /// True for any colon cancer diagnosis that passes the StartsBeforeEnd check against
            /// fop.
            /// </summary>
            public bool HasMalignantNeoplasm => _patient.Diagnosis.Any(d =>
                d.HasActivity(Diagnosis_MalignantNeoplasmofColon) &&
                d.StartsBeforeEnd(fop, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            /// <summary>
            /// Negated colectomy records are skipped, and the procedure is judged by EndsBeforeEnd
            /// against the period.
            /// </summary>
            public bool HasTotalColectomyPerformed => _patient.ProceduresPerformed.Any(pp =>
                !pp.Negation &&
                pp.HasActivity(ProcedurePerformed_TotalColectomy) &&
                pp.EndsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            public DateRangeRef PeriodAndFourYearsPrior { get; }

            public DateRangeRef PeriodAndNineYearsPrior { get; }

            public DateRangeRef PeriodAndTwoYearsPrior { get; }

            /// <summary>
            /// Builds a new list on each read from the encounters that pass During for the period
            /// and that HasActivity accepts for the seven encounter value sets.
            /// </summary>
            public List<EncounterRef> QualifyingEncounters
            {
                get
                {
                    var result = new List<EncounterRef>();
                    result.AddRange(_encounters
                        .Where(
                        enc => enc.During(_period) &&
                        enc.HasActivity(
                            EncounterPerformed_OfficeVisit,
                            EncounterPerformed_AnnualWellnessVisit,
                            EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp,
                            EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp,
                            EncounterPerformed_HomeHealthcareServices,
                            EncounterPerformed_VirtualEncounter,
                            EncounterPerformed_TelephoneVisits))
                        );

                    return result;
                }
            }

            /// <summary>
            /// Stool DNA with FIT needs a non-null result and uses the two-year window. It is the
            /// only property that reads PeriodAndTwoYearsPrior.
            /// </summary>
            public bool StoolDnaWithFitTestPerformed => _patient.LaboratoryTestPerformed.Any(ltp =>
                !ltp.Negation &&
                ltp.HasActivity(LaboratoryTestPerformed_sDnaFitTest) &&
                ltp.Result != null &&
                ltp.During(PeriodAndTwoYearsPrior));
        }
    }
}
