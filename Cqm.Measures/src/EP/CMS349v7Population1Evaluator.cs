/*
 * Scores one patient for CMS349v7. PatientPopulation builds a per-patient query from the patient
 * and period and stores it in Query, and the denominator exception, denominator exclusion and
 * numerator overrides then read that stored query. Those three dereference Query without a check,
 * so PatientPopulation must run first for the same patient. The nested query answers each
 * criterion from the patient's lab tests, expiration records, diagnoses and encounters.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS349v7Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_HIV = "2.16.840.1.113883.3.464.1003.120.12.1003";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        private const string LaboratoryTestPerformed_HivLabTests = "2.16.840.1.113762.1.4.1056.50";
        private const string LaboratoryTestPerformed_HIV1_2TestsMeaningfulUseLoincCode = "75622-1";
        private const string Code_Dead_Finding = "419099009";
        /// <summary>
        /// Null until PatientPopulation runs, and replaced for each patient.
        /// </summary>
        private CMS349v7Query? Query;

        public CMS349v7Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot? patient, MeasurementPeriod? period, LogicResult result)
        {
            if (Query!.PatientExpiredBeforeEndOfPeriod)
            {
                result!.SetDenominatorException(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot? patient, MeasurementPeriod? period, LogicResult result)
        {
            if (Query!.PatientHasHivDiagnosisBeforePeriodStart)
            {
                result!.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot? patient, MeasurementPeriod? period, LogicResult result)
        {
            if (Query!.HasHivTestPerformed)
            {
                result!.SetNumerator(1);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot? patient, MeasurementPeriod? period, LogicResult result)
        {
            Query = new CMS349v7Query(patient!, period!);
            // Age is measured at the period start, and a patient in that age range still needs at
            // least one qualifying encounter.
            if (patient!.AgeAtStart(period!).Between(15, 65) && Query.QualifyingEncounters.Count != 0)
            {
                result!.SetPatientPopulation(1);
            }
        }

        private class CMS349v7Query : EncounterQuery
        {
            public CMS349v7Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
                // This is an open-ended range that starts at midnight after the period's last day.
                // With High at 15:00 on that last day, the range begins at the following midnight,
                // so anything starting at any time on the last day counts as before it.
                PeriodEnded = new DateRangeRef(period.EffectiveTime!.High!.Value.Date.AddDays(1), null);
            }

            /// <summary>
            /// Age here is taken at each test's start and must be 18 to 65, a higher floor than the
            /// population's 15. Only an upper time bound applies, so tests before the period also
            /// count.
            /// </summary>
            public bool HasHivTestPerformed => _patient!.LaboratoryTestPerformed!
                .Any(ltp => _patient!.AgeAtStart(ltp).Between(18, 65) && ltp.StartsBeforeStart(PeriodEnded, TemporalUnit.Minute)
                && ltp.HasActivity(LaboratoryTestPerformed_HivLabTests, LaboratoryTestPerformed_HIV1_2TestsMeaningfulUseLoincCode));

            /// <summary>
            /// Needs an expiration record that carries the dead-finding code and starts before
            /// midnight after the period's last day.
            /// </summary>
            public bool PatientExpiredBeforeEndOfPeriod => _patient!.PatientCharacteristicExpired!.Any(expired => expired.StartsBeforeStart(PeriodEnded, TemporalUnit.Minute) && expired.HasActivityCode(Code_Dead_Finding));

            /// <summary>
            /// Only diagnoses starting before the period starts exclude; one first recorded inside
            /// the period does not.
            /// </summary>
            public bool PatientHasHivDiagnosisBeforePeriodStart => _patient!.Diagnosis!.Any(d => d.HasActivity(Diagnosis_HIV) && d.StartsBeforeStart(_period!, TemporalUnit.Minute));

            /// <summary>
            /// Builds a new list on every read; PatientPopulation only uses its count.
            /// </summary>
            public List<EncounterRef> QualifyingEncounters
            {
                get
                {
                    List<EncounterRef> encounterRefs = [];
                    encounterRefs.AddRange(_encounters!.Where(enc => enc.During(_period!)
                        && enc.HasActivity(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17,
                        EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp,
                        EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17,
                        EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp,
                        EncounterPerformed_OfficeVisit)));

                    return encounterRefs;
                }
            }

            private DateRangeRef PeriodEnded { get; }
        }
    }
}
