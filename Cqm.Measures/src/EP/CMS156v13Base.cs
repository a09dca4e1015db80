using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    internal abstract partial class CMS156v13Base : LogicEvaluator
    {
        #region VSAC Codes

        //measure-define "Benzodiazepine - Medication Order":"Medication, Order: Benzodiazepine"
        protected const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";
        
        //measure-define "POAHAI - Medication Order": "Medication, Order: Potentially Harmful Anti-infectives for Older Adults"
        protected const string MedicationOrder_PotentiallyHarmfulAntiInfectivesForOlderAdults = "2.16.840.1.113883.3.464.1003.196.12.1481";

        //measure-define "Antipsychotic - Medication Order":"Medication, Order: Antipsychotic"
        protected const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";

        //measure-define "POAAAOA - Medication Order": "Medication, Order: Potentially Harmful Antiparkinsonian Agents for Older Adults"
        protected const string MedicationOrder_PotentiallyHarmfulAntiparkinsonianAgentsForOlderAdults = "2.16.840.1.113883.3.464.1003.1049";

        //measure-define "PHAHOA - Medication Order": "Medication, Order: Potentially Harmful Antihistamines for Older Adults"
        protected const string MedicationOrder_PotentiallyHarmfulAntihistaminesForOlderAdults = "2.16.840.1.113883.3.464.1003.1043";

        //measure-define "PHGIAFOA - Medication Order": "Medication, Order: Potentially Harmful Gastrointestinal Antispasmodics for Older Adults"
        protected const string MedicationOrder_PotentiallyHarmfulGastrointestinalAntispasmodicsForOlderAdults = "2.16.840.1.113883.3.464.1003.1050";

        //measure-define "Dipyridamole Medications": "Medication, Order: Dipyridamole Medications"
        protected const string MedicationOrder_DipyridamoleMedications = "2.16.840.1.113883.3.464.1003.1051";

        //measure-define "Methyldopa Medications": "Medication, Order: Cardiovascular alpha agonists - central"
        protected const string MedicationOrder_CardiovascularAlphaAgonistsCentral = "2.16.840.1.113883.3.464.1003.1052";

        //measure-define "Nifedipine Medications": "Medication, Order: Nifedipine Medications"
        protected const string MedicationOrder_NifedipineMedications = "2.16.840.1.113883.3.464.1003.1053";

        //measure-define "Potentially Harmful Antidepressants for Older Adults Medications": "Medication, Order: Potentially Harmful Antidepressants for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulAntidepressantsForOlderAdults = "2.16.840.1.113883.3.464.1003.1054";

        //measure-define "Potentially Harmful Barbiturates for Older Adults Medication Ordered": "Medication, Order: Potentially Harmful Barbiturates for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulBarbituratesForOlderAdults = "2.16.840.1.113883.3.464.1003.1055";

        //measure-define "Meprobamate Medications": "Medication, Order: Meprobamate Medications"
        protected const string MedicationOrder_MeprobamateMedications = "2.16.840.1.113883.3.464.1003.1057";

        //measure-define "CNS-Vasodilators": "Medication, Order: Central nervous system vasodilators"
        protected const string MedicationOrder_CentralNervousSystemVasodilators = "2.16.840.1.113883.3.464.1003.1056";

        //measure-define "Digoxin": "Medication, Order: Digoxin"
        protected const string MedicationOrder_Digoxin = "2.16.840.1.113883.3.464.1003.1065";

        //measure-define "Doxepin": "Medication, Order: Doxepin"
        protected const string MedicationOrder_Doxepin = "2.16.840.1.113883.3.464.1003.1067";

        //measure-define "Estrogens Medications": "Medication, Order: Potentially Harmful Estrogens for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulEstrogensForOlderAdults = "2.16.840.1.113883.3.464.1003.1058";

        //measure-define "Desiccated Thyroid Medications": "Medication, Order: Desiccated Thyroid Medications"
        protected const string MedicationOrder_DesiccatedThyroidMedications = "2.16.840.1.113883.3.464.1003.1060";

        //measure-define "Potentially Harmful First Generation 1st Generation Sulfonylureas for Older Adults Medications": "Medication, Order: Potentially Harmful Sulfonylureas for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulSulfonylureasForOlderAdults = "2.16.840.1.113883.3.464.1003.1059";

        //NDC RxNorm code for ergoloid mesylate, used in 'Dihydroergotoxine Medications'
        protected const string MedicationOrder_ErgoloidMesylatesCode = "318179";

        //measure-define "Guanfacine Medications": "Medication, Order: Guanfacine Medications"
        protected const string MedicationOrder_GuanfacineMedications = "2.16.840.1.113883.3.464.1003.196.11.1252";

        //measure-define "Megestrol Medications": "Medication, Order: Megestrol Medications"
        protected const string MedicationOrder_MegestrolMedications = "2.16.840.1.113883.3.464.1003.1247";

        //measure-define "Meperidine Medications": "Medication, Order: Meperidine Medications"
        protected const string MedicationOrder_MeperidineMedications = "2.16.840.1.113883.3.464.1003.1248";

        //measure-define "Potentially Harmful Non-BZD Benzo Hypnotics for Older Adults Medications": "Medication, Order: Potentially Harmful Non-Benzo Hypnotics for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulNonbenzoHypnoticsForOlderAdults = "2.16.840.1.113883.3.464.1003.196.12.1480";

        //measure-define "Potentially Harmful Pain Medications for Older Adults Medication Ordered": "Medication, Order: Potentially Harmful Pain Medications for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulPainMedicationsForOlderAdults = "2.16.840.1.113883.3.464.1003.1063";

        //measure-define "Potentially Harmful Skeletal Muscle Relaxants for Older Adults Medications": "Medication, Order: Potentially Harmful Skeletal Muscle Relaxants for Older Adults Medications"
        protected const string MedicationOrder_PotentiallyHarmfulSkeletalMuscleRelaxantsForOlderAdults = "2.16.840.1.113883.3.464.1003.1062";

        //measure-define "Reserpine Medications": "Medication, Order: Reserpine Medications"
        protected const string MedicationOrder_Reserpine = "2.16.840.1.113883.3.464.1003.1044";

        protected const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        protected const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";
        protected const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        protected const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        protected const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        protected const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        protected const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        protected const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        protected const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
        protected const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        protected const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";

        //measure-define "Diagnosis - Alcohol Withdrawal": "Diagnosis, Active: Alcohol Withdrawal"
        protected const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";

        //measure-define "Diagnosis - Benzodiazepine Withdrawal": "Diagnosis, Active: Benzodiazepine Withdrawal"
        protected const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";

        //measure-define "Diagnosis - Bipolar Disorder": "Diagnosis, Active: Bipolar Disorder"
        protected const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";

        //measure-define "Diagnosis - Generalized Anxiety Disorder": "Diagnosis, Active: Generalized Anxiety Disorder"
        protected const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";

        //measure-define "Diagnosis - Other Bipolar Disorder": "Diagnosis, Active: Other Bipolar Disorder"
        protected const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";

        //measure-define "Diagnosis - REM Sleep Behavior Disorder": "Diagnosis, Active: REM Sleep Behavior Disorder"
        protected const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";

        //measure-define "Diagnosis - Schizophrenia": "Diagnosis, Active: Schizophrenia"
        protected const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";

        //measure-define "Diagnosis - Seizure Disorder": "Diagnosis, Active: Seizure Disorder"
        protected const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";

        #endregion

        /// <summary>
        /// These entries are matched as individual medication codes, not as value-set identifiers.
        /// </summary>
        protected readonly static string[] HighRiskMedicationCodes = {
            MedicationOrder_ErgoloidMesylatesCode
        };

        #region New Fields
        protected readonly static string[] HighRiskMedicationValueSets =
        {
            MedicationOrder_PotentiallyHarmfulAntihistaminesForOlderAdults
            ,MedicationOrder_PotentiallyHarmfulAntiparkinsonianAgentsForOlderAdults
            ,MedicationOrder_PotentiallyHarmfulGastrointestinalAntispasmodicsForOlderAdults
            ,MedicationOrder_DipyridamoleMedications
            ,MedicationOrder_GuanfacineMedications
            ,MedicationOrder_CardiovascularAlphaAgonistsCentral
            ,MedicationOrder_NifedipineMedications
            ,MedicationOrder_PotentiallyHarmfulAntidepressantsForOlderAdults
            ,MedicationOrder_PotentiallyHarmfulBarbituratesForOlderAdults
            ,MedicationOrder_MeprobamateMedications
            ,MedicationOrder_PotentiallyHarmfulEstrogensForOlderAdults
            ,MedicationOrder_PotentiallyHarmfulSulfonylureasForOlderAdults
            ,MedicationOrder_DesiccatedThyroidMedications
            ,MedicationOrder_PotentiallyHarmfulNonbenzoHypnoticsForOlderAdults
            ,MedicationOrder_PotentiallyHarmfulSkeletalMuscleRelaxantsForOlderAdults
            ,MedicationOrder_PotentiallyHarmfulPainMedicationsForOlderAdults
            ,MedicationOrder_MegestrolMedications
            ,MedicationOrder_MeperidineMedications
        };
        #endregion

        protected CMS156v13Query Query;

        /// <summary>
        /// Query Parameters
        /// </summary>
        protected partial class CMS156v13Query : EncounterQuery
        {
            private MeasurementPeriod fsa;

            public CMS156v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
                fsa = period;
            }

            /// <summary>
            /// Has Same High Risk Medications Ordered On Different Days
            /// </summary>
            public bool HasSameHighRiskMedicationsOrderedOnDifferentDays
            {
                get
                {
                    // The patient qualifies if any single high-risk value set, or the directly
                    // matched code, has repeated orders. Orders of two different drugs do not
                    // combine.
                    return HighRiskMedicationValueSets.Any(HasMoreThanOneOrder) || HighRiskMedicationCodes.Any(HasMoreThanOneOrder);
                }
            }

            /// <summary>
            /// Initial population logic
            /// </summary>
            public bool IsInInitialPopulation
            {
                get
                {
                    // Age is taken at the end of the period, so a patient turning 65 at any point
                    // during the period qualifies. At least one qualifying encounter is also
                    // required.
                    return _patient.AgeAtEnd(_period) >= 65 && QualifyingEncounters.Count > 0;
                }
            }

            /// <summary>
            /// Returns all encounters that qualify as valid office visits within the measurement period
            /// </summary>
            public List<EncounterRef> QualifyingEncounters
            {
                get
                {
                    // The list is built once per query and reused under this key.
                    return GetOrBuild(_buildQualifyingEncounters, "QualifyingEncounters");
                }
            }

            /// <summary>
            /// Check to see if a Medication has more than one order
            /// </summary>
            /// <param name="medId"></param>
            public bool HasMoreThanOneOrder(string medId)
            {
                // This matches orders that start during fsa and whose activity is in the value set
                // or equals the code directly, so one method serves both
                // HighRiskMedicationValueSets and HighRiskMedicationCodes. The orders are sorted
                // by start so that First() is the earliest.
                var orderedMeds = _patient.MedicationsOrdered.Where(mo => mo.StartsDuring(fsa) && (mo.HasActivity(medId) || mo.HasActivityCode(medId))).OrderBy(mo => mo.EffectiveTime.Low).ToList();
                // With no matching orders there is nothing to repeat.
                if (orderedMeds.Count == 0)
                    return false;

                // A single order with a repeat number of 1 or more already means more than one
                // dispensing, so no second order is needed.
                if (orderedMeds.Any(m => m.RepeatNumber.ToDouble() >= 1.0))
                    return true;

                var firstmed = orderedMeds.First();
                // A second order counts only if it falls on a different calendar day from the
                // earliest order. The author dates are compared when both orders have one, and the
                // start dates (day part only) are compared in every case. Either difference is
                // enough. Two orders authored and started on the same day give false.
                var secondmed = orderedMeds.Skip(1).FirstOrDefault(m => (m.AuthorDate.HasValue && firstmed.AuthorDate.HasValue && m.AuthorDate.Value.Date != firstmed.AuthorDate.Value.Date) || m.EffectiveTime.Low.Date != firstmed.EffectiveTime.Low.Date);
                return secondmed != null;
            }

            private List<EncounterRef> _buildQualifyingEncounters()
            {
                var qualifyingEncounters = new List<EncounterRef>();

                // An encounter qualifies if it falls within the period and matches one of these
                // value sets or the single listed code.
                qualifyingEncounters.AddRange(_encounters.Where(enc => enc.During(_period)
        && enc.HasActivity(new[]
        {
                 EncounterPerformed_OfficeVisit
                 ,EncounterPerformed_OphthalmologicalServices
                 ,EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp
                 ,EncounterPerformed_DischargeServicesNursingFacility
                 ,EncounterPerformed_NursingFacilityVisit
                 ,EncounterPerformed_CareServicesinLongTermResidentialFacility
                 ,EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp
                 ,EncounterPerformed_AnnualWellnessVisit
                 ,EncounterPerformed_HomeHealthcareServices
                 ,EncounterPerformed_TelephoneVisits
                 ,EncounterPerformed_VirtualEncounter
            }, new[]
            {
                EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code

            })));
                return qualifyingEncounters;
            }
        };

        /// <summary>
        /// Average Daily Dose
        /// </summary>
        /// <param name="med"></param>
        /// <returns></returns>
        public static double AverageDailyDose(MedicationRef med)
        {
            double addose = 0;
            if (med != null)
            {
                double medstrngth = MedicationStrengthPerUnit(med.ActivityCode.Code);
                double dayssupply;
                if (!string.IsNullOrEmpty(med.DaysSupply))
                    dayssupply = med.DaysSupply.ToDouble();
                else
                    dayssupply = 0;
                if (dayssupply == 0 && !string.IsNullOrEmpty(med.Supply) && !string.IsNullOrEmpty(med.Dosage) && med.Period != null)
                {
                    // When days supply is missing or zero, it is derived as supply / (dosage ×
                    // administrations per day). For example, supply 60 and dosage 1 every 12 hours
                    // give 60 / (1 × 2) = 30 days.
                    dayssupply = med.Supply.ToDouble() / (med.Dosage.ToDouble() * CMDQuantityToDaily(med.Period));
                }
                // When days supply is still not positive, the method returns 0, which never passes
                // any of the thresholds in Numerator1.
                if (dayssupply > 0)
                    return med.Supply.ToDouble() * medstrngth / dayssupply;
            }
            return addose;
        }

        /// <summary>
        /// CMD Quantity To Daily
        /// </summary>
        /// <param name="Quantity"></param>
        /// <returns></returns>
        public static double CMDQuantityToDaily(MedicationPeriod Quantity)
        {
            // This returns administrations per day for a dosing interval. For example, every 8
            // hours gives 24/8 = 3, and every 2 days gives (24/2)/24 = 0.5. The week, month and
            // year cases convert through 168, 720 and 8760 hours, so a month counts as 30 days and
            // a year as 365.
            switch (Quantity.Unit)
            {
                case "hour":
                case "hours":
                case "h": return 24 / Quantity.Period;
                case "min":
                case "minute":
                case "minutes": return (24 / Quantity.Period) * 60;
                case "second":
                case "seconds":
                case "s": return (24 / Quantity.Period) * 60 * 60;
                case "days":
                case "day":
                case "d": return (24 / Quantity.Period) / 24;
                case "week":
                case "weeks":
                case "wk": return (24 / Quantity.Period) / 168;
                case "month":
                case "months":
                case "mo": return (24 / Quantity.Period) / 720;
                case "year":
                case "years":
                case "a": return (24 / Quantity.Period) / 8760;
                // Units not listed here give 0 administrations per day.
                default: return 0;
            }
        }

        /// <summary>
        /// Medication Strength Per Unit
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static double MedicationStrengthPerUnit(string Code)
        {
            // This maps a medication code to its strength per unit. Unlisted codes give 0, so
            // their average daily dose is 0.
            switch (Code)
            {
                case "198196": return 0.1;
                case "198197": return 0.25;
                case "393245": return 0.05;
                case "245273": return 0.0625;
                case "204504": return 0.1;
                case "197604": return 0.125;
                case "1441565": return 0.1875;
                case "197606": return 0.25;
                case "104208": return 0.25;
                case "966787": return 3;
                case "966793": return 6;
                case "1000048": return 10;
                case "1000054": return 10;
                case "1000070": return 25;
                case "1000076": return 50;
                case "1000097": return 75;
                case "1000058": return 100;
                case "1000064": return 150;
                default: return 0;
            }
        }


        /// <summary>
        /// More Than One Order Exists
        /// </summary>
        /// <param name="patient"></param>
        /// <param name="period"></param>
        /// <param name="medication"></param>
        /// <returns></returns>
        public static MedicationRef MoreThanOneOrderExists(PatientRoot patient, MeasurementPeriod period, string medication)
        {
            var orderedMeds = patient.MedicationsOrdered
                .Where(mo => mo.StartsDuring(period) && (mo.HasActivity(medication) || mo.HasActivityCode(medication))).OrderBy(mo => mo.EffectiveTime.Low).ToList();

            // With no matching orders, null is returned, and callers skip the dose check.
            if (orderedMeds.Count == 0)
                return null;
            // An order with a repeat number of 1 or more is returned as the representative order
            // by itself.
            var med = orderedMeds.FirstOrDefault(m => m.RepeatNumber.ToDouble() >= 1.0);
            if (med != null)
                return med;
            med = orderedMeds.FirstOrDefault();
            // Otherwise, another order must have a different source id and a different start time.
            // The start times are compared exactly, not by calendar day. The earliest order is
            // then returned, and its dose is what gets checked.
            if (orderedMeds.FirstOrDefault(m => m.SourceId != med.SourceId && m.EffectiveTime.Low != med.EffectiveTime.Low) != null)
                return med;
            return null;
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Hospice or palliative care in the period excludes the patient from the denominator.
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public bool Numerator1(PatientRoot patient, MeasurementPeriod period)
        {
            bool por = Query.HasSameHighRiskMedicationsOrderedOnDifferentDays;
            // Anti-infective orders count toward the numerator when their combined days supply
            // over the period exceeds 90.
            bool aohre = patient.MedicationsOrdered.Where(m => m.HasActivity(MedicationOrder_PotentiallyHarmfulAntiInfectivesForOlderAdults) && m.StartsDuring(period))
                .Sum(s =>
                {
                    // Each order covers (1 + repeat number) × days supply. For example, 2 repeats
                    // of 30 days give 3 × 30 = 90, which is not over 90.
                    var actualnumbers = 1.0;
                    if (!string.IsNullOrEmpty(s.RepeatNumber))
                        actualnumbers = actualnumbers + s.RepeatNumber.ToDouble();
                    if (!string.IsNullOrEmpty(s.DaysSupply))
                        return actualnumbers * s.DaysSupply.ToDouble();
                    else if (!string.IsNullOrEmpty(s.Supply) && !string.IsNullOrEmpty(s.Dosage) && s.Period != null && s.Dosage.ToDouble() * CMDQuantityToDaily(s.Period) != 0)
                        return actualnumbers * (s.Supply.ToDouble() / (s.Dosage.ToDouble() * CMDQuantityToDaily(s.Period)));
                    else
                        return 0;
                }) > 90;

            bool pmh = false;
            var med = MoreThanOneOrderExists(patient, period, MedicationOrder_Reserpine);
            // Reserpine counts only above an average daily dose of 0.1, digoxin above 0.125 and
            // doxepin above 6.0, and only when the drug has more than one order.
            if (med != null && AverageDailyDose(med) > 0.1)
                pmh = true;

            med = MoreThanOneOrderExists(patient, period, MedicationOrder_Digoxin);
            if (med != null && AverageDailyDose(med) > 0.125)
                pmh = true;

            med = MoreThanOneOrderExists(patient, period, MedicationOrder_Doxepin);
            if (med != null && AverageDailyDose(med) > 6.0)
                pmh = true;

            // Any one of the three criteria puts the patient in numerator 1.
            return por || aohre || pmh;
        }

        public bool Numerator2(PatientRoot patient, MeasurementPeriod period)
        {
            // The interval starts one year before the start of the period. High stays at that same
            // point unless an antipsychotic order exists.
            DateRangeRef antipsychoticInterval = new DateRangeRef
            {
                Low = period.EffectiveTime.Low.AddYears(-1),
                High = period.EffectiveTime.Low.AddYears(-1)
            };

            var antipsychotic = patient.MedicationsOrdered.Where(mo => mo.StartsDuring(period) && mo.HasActivity(MedicationOrder_Antipsychotic)).OrderBy(p => p.EffectiveTime.Low).FirstOrDefault();
            // When there is an antipsychotic order, High moves to the start of the earliest one,
            // so the interval spans from a year before the period to that first order.
            if (antipsychotic != null)
                antipsychoticInterval.High = antipsychotic.EffectiveTime.Low;
            // This requires an antipsychotic order in the period that starts after another
            // antipsychotic order in the period has ended. It also requires that no schizophrenia
            // or bipolar diagnosis overlaps the interval.
            bool apmo = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.HasActivity(MedicationOrder_Antipsychotic) &&
            patient.MedicationsOrdered.Any(med =>
            mo.StartsAfterEnd(med)
            && med.During(period)
            && med.HasActivity(MedicationOrder_Antipsychotic))) && !patient.Diagnosis.Any(d =>
            d.HasActivity(new[] { Diagnosis_Schizophrenia, Diagnosis_BipolarDisorder, Diagnosis_OtherBipolarDisorder }) &&
            d.Overlaps(antipsychoticInterval));




            DateRangeRef benzodiazepineInterval = new DateRangeRef
            {
                Low = period.EffectiveTime.Low.AddYears(-1),
                High = period.EffectiveTime.Low.AddYears(-1)

            };

            // This is the same interval construction as for antipsychotics, based on the earliest
            // benzodiazepine order.
            var benzodiazepine = patient.MedicationsOrdered.Where(mo => mo.StartsDuring(period) && mo.HasActivity(MedicationOrder_Benzodiazepine)).OrderBy(p => p.EffectiveTime.Low).FirstOrDefault();
            if (benzodiazepine != null)
                benzodiazepineInterval.High = benzodiazepine.EffectiveTime.Low;

            // Two sequential benzodiazepine orders in the period count only when none of the
            // listed seizure, sleep, withdrawal or anxiety diagnoses overlaps the interval.
            bool bmo = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.HasActivity(MedicationOrder_Benzodiazepine) &&
                patient.MedicationsOrdered.Any(med =>
                mo.StartsAfterEnd(med)
                && med.During(period)
                && med.HasActivity(MedicationOrder_Benzodiazepine))) && !patient.Diagnosis.Any(d =>
                d.HasActivity(new[] { Diagnosis_SeizureDisorder, Diagnosis_REMSleepBehaviorDisorder, Diagnosis_BenzodiazepineWithdrawal, Diagnosis_AlcoholWithdrawal, Diagnosis_GeneralizedAnxietyDisorder }) &&
                d.Overlaps(benzodiazepineInterval));

            // Either drug class alone places the patient in numerator 2.
            return apmo || bmo;
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Query is built only here, and Numerator1 reads it through
            // HasSameHighRiskMedicationsOrderedOnDifferentDays. PatientPopulation must therefore
            // run for the same patient and period before Numerator1, or that numerator sees the
            // previous patient's query or a null one.
            Query = new CMS156v13Query(patient, period);

            if (Query.IsInInitialPopulation)
            {
                result.SetPatientPopulation(1);
            }
        }
    };

    internal class CMS156v13Numerator1Evaluator : CMS156v13Base
    {
        public CMS156v13Numerator1Evaluator()
        {
            // The name identifies which population this evaluator reports.
            Name = "Population1";
        }

        /// <summary>
        /// Numerator
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="patient"></param>
        /// <param name="period"></param>
        /// <param name="result"></param>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This sets the numerator only when Numerator1 holds. PatientPopulation must already
            // have set Query for this patient.
            if (Numerator1(patient, period))
            {
                result.SetNumerator(1);
            }
        }
    };

    internal class CMS156v13Numerator2Evaluator : CMS156v13Base
    {
        public CMS156v13Numerator2Evaluator()
        {
            Name = "Population2";
        }

        /// <summary>
        /// Numerator
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="patient"></param>
        /// <param name="period"></param>
        /// <param name="result"></param>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (Numerator2(patient, period))
            {
                result.SetNumerator(1);
            }
        }
    }
}
