/*
 * Decides, for one patient and measurement period, whether the patient falls into each numerator
 * of this measure by matching the patient's ordered medications and diagnoses against value-set
 * identifiers. Numerator1 combines three tests: two orders from any listed high-risk category,
 * more than 90 cumulative supply days of the anti-infective set, or an average daily dose above a
 * cap for three drugs. MoreThanOneOrderExists supplies the repeated-order test and also the order
 * whose dose is checked. AverageDailyDose turns that order into a daily amount using
 * MedicationStrengthPerUnit and CMDQuantityToDaily. Numerator2 and NumeratorExclusion2 evaluate
 * the same antipsychotic and benzodiazepine two-order patterns, and the exclusion additionally
 * requires matching diagnoses inside a window that ends at the first such order. All members are
 * static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Holds only constant value-set identifiers, so the methods can be called in any order with no
    /// setup, and each result depends only on the patient and period passed in.
    /// </summary>
    public static class CMS156NumeratorLogic
    {
        // Value Set IDs
        private const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";
        /// <summary>
        /// Each identifier is matched with ActivityCode.ValueSets.Contains, so an order counts for
        /// a category only if its code carries that exact string. Benzodiazepine and Antipsychotic
        /// feed Numerator2 and NumeratorExclusion2, AntiInfectivesOther feeds only the
        /// cumulative-duration test, and Reserpine, Digoxin and Doxepin feed only the dose tests.
        /// The rest feed the high-risk category test.
        /// </summary>
        private const string MedicationOrder_AntiInfectivesOther = "2.16.840.1.113883.3.464.1003.196.12.1481";
        private const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";
        private const string MedicationOrder_AnticholinergicsAntiParkinsonAgents = "2.16.840.1.113883.3.464.1003.1049";
        private const string MedicationOrder_AnticholinergicsFirstGenerationAntihistamines = "2.16.840.1.113883.3.464.1003.1043";
        private const string MedicationOrder_Antispasmodics = "2.16.840.1.113883.3.464.1003.1050";
        private const string MedicationOrder_Antithrombotic = "2.16.840.1.113883.3.464.1003.1051";
        private const string MedicationOrder_CardiovascularAlphaAgonistsCentral = "2.16.840.1.113883.3.464.1003.1052";
        private const string MedicationOrder_CardiovascularOther = "2.16.840.1.113883.3.464.1003.1053";
        private const string MedicationOrder_CentralNervousSystemAntidepressants = "2.16.840.1.113883.3.464.1003.1054";
        private const string MedicationOrder_CentralNervousSystemBarbiturates = "2.16.840.1.113883.3.464.1003.1055";
        private const string MedicationOrder_CentralNervousSystemOther = "2.16.840.1.113883.3.464.1003.1057";
        private const string MedicationOrder_CentralNervousSystemVasodilators = "2.16.840.1.113883.3.464.1003.1056";
        private const string MedicationOrder_Digoxin = "2.16.840.1.113883.3.464.1003.1065";
        private const string MedicationOrder_Doxepin = "2.16.840.1.113883.3.464.1003.1067";
        private const string MedicationOrder_EndocrineSystemEstrogensProgestins = "2.16.840.1.113883.3.464.1003.1058";
        private const string MedicationOrder_EndocrineSystemOther = "2.16.840.1.113883.3.464.1003.1060";
        private const string MedicationOrder_EndocrineSystemSulfonylureaslongDration = "2.16.840.1.113883.3.464.1003.1059";
        private const string MedicationOrder_NonbenzodiazepineHypnotics = "2.16.840.1.113883.3.464.1003.196.12.1480";
        private const string MedicationOrder_PainMedicationsOther = "2.16.840.1.113883.3.464.1003.1063";
        private const string MedicationOrder_PainMedicationsSkeletalMuscleRelaxants = "2.16.840.1.113883.3.464.1003.1062";
        private const string MedicationOrder_Reserpine = "2.16.840.1.113883.3.464.1003.1044";
        /// <summary>
        /// The diagnosis sets are read only by NumeratorExclusion2: Schizophrenia and both bipolar
        /// sets pair with antipsychotic orders, and the other five pair with benzodiazepine orders.
        /// </summary>
        private const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";
        private const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";
        private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1157";
        private const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";
        private const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";
        private const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";
        private const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";
        private const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";

        /// <summary>
        /// Computes the average daily amount of ingredient for one order as total supply times
        /// strength per unit, divided by days of supply. A null order, a code missing from the
        /// strength table (strength 0) or a days of supply that is not positive all give 0.
        /// Example: Supply 30, strength 0.25 and DaysSupply 30 give 30 × 0.25 / 30 = 0.25.
        /// </summary>
        public static double AverageDailyDose(MedicationRef med)
        {
            double averageDailyDose = 0;

            if (med != null)
            {
                double strengthPerUnit = MedicationStrengthPerUnit(med.ActivityCode.Code);
                // An explicit DaysSupply takes priority; an empty one leaves 0 so the fallback
                // below can derive it.
                double daysSupply = !string.IsNullOrEmpty(med.DaysSupply) ? med.DaysSupply.ToDouble() : 0;

                // Derives days from units on hand divided by units taken per day. Example: Supply
                // 60, Dosage 1 and a Period of 12 "h" give 60 / (1 × 2) = 30 days. All three
                // fields must be present; otherwise days stays 0 and the method returns 0.
                if (daysSupply == 0 && !string.IsNullOrEmpty(med.Supply) && !string.IsNullOrEmpty(med.Dosage) && med.Period != null)
                {
                    daysSupply = med.Supply.ToDouble() / (med.Dosage.ToDouble() * CMDQuantityToDaily(med.Period));
                }

                // Guards the division below; with no usable days of supply the method reports 0,
                // which never exceeds any of the dose caps in Numerator1.
                if (daysSupply > 0)
                {
                    averageDailyDose = med.Supply.ToDouble() * strengthPerUnit / daysSupply;
                }
            }

            return averageDailyDose;
        }

        /// <summary>
        /// Converts a dosing interval, one dose every Period units of Unit, into doses per day by
        /// taking 24 / Period and then scaling hours to the given unit. Example: Period 8 with Unit
        /// "h" gives 3 per day, and Period 2 with Unit "wk" gives 24 / 2 / 168, one dose every 14
        /// days. Any unit string not listed leaves the result at 0.
        /// </summary>
        public static double CMDQuantityToDaily(MedicationPeriod Quantity)
        {
            double dblReturnValue = 0;

            switch (Quantity.Unit)
            {
                case "h":
                    // Calculate Daily from hourly quantity
                    dblReturnValue = 24 / Quantity.Period;
                    break;
                case "min":
                    // Calculate Daily from minute quantity
                    dblReturnValue = 24 / Quantity.Period * 60;
                    break;
                case "s":
                    // Calculate Daily from second quantity
                    dblReturnValue = 24 / Quantity.Period * 60 * 60;
                    break;
                case "d":
                    // Calculate Daily from daily quantity
                    dblReturnValue = 24 / Quantity.Period / 24;
                    break;
                case "wk":
                    // Calculate Daily from weekly quantity
                    dblReturnValue = 24 / Quantity.Period / 168;
                    break;
                case "mo":
                    // Calculate Daily from monthly quantity
                    dblReturnValue = 24 / Quantity.Period / 720;
                    break;
                case "a":
                    // Calculate Daily from annual quantity
                    dblReturnValue = 24 / Quantity.Period / 8760;
                    break;
                // The long names, singular here and plural below, repeat the short-code formulas
                // exactly; a new unit has to be added to each spelling group that should accept
                // it.
                case "hour":
                    // Calculate Daily from hourly quantity
                    dblReturnValue = 24 / Quantity.Period;
                    break;
                case "minute":
                    // Calculate Daily from minute quantity
                    dblReturnValue = 24 / Quantity.Period * 60;
                    break;
                case "second":
                    // Calculate Daily from second quantity
                    dblReturnValue = 24 / Quantity.Period * 60 * 60;
                    break;
                case "day":
                    // Calculate Daily from daily quantity
                    dblReturnValue = 24 / Quantity.Period / 24;
                    break;
                case "week":
                    // Calculate Daily from weekly quantity
                    dblReturnValue = 24 / Quantity.Period / 168;
                    break;
                case "month":
                    // Calculate Daily from monthly quantity
                    dblReturnValue = 24 / Quantity.Period / 720;
                    break;
                case "year":
                    // Calculate Daily from annual quantity
                    dblReturnValue = 24 / Quantity.Period / 8760;
                    break;
                case "hours":
                    // Calculate Daily from hourly quantity
                    dblReturnValue = 24 / Quantity.Period;
                    break;
                case "minutes":
                    // Calculate Daily from minute quantity
                    dblReturnValue = 24 / Quantity.Period * 60;
                    break;
                case "seconds":
                    // Calculate Daily from second quantity
                    dblReturnValue = 24 / Quantity.Period * 60 * 60;
                    break;
                case "days":
                    // Calculate Daily from daily quantity
                    dblReturnValue = 24 / Quantity.Period / 24;
                    break;
                case "weeks":
                    // Calculate Daily from weekly quantity
                    dblReturnValue = 24 / Quantity.Period / 168;
                    break;
                case "months":
                    // Calculate Daily from monthly quantity
                    dblReturnValue = 24 / Quantity.Period / 720;
                    break;
                case "years":
                    // Calculate Daily from annual quantity
                    dblReturnValue = 24 / Quantity.Period / 8760;
                    break;
            }

            // Callers get 0 for an unrecognised unit; the cumulative sum in Numerator1 tests for 0
            // before dividing by it.
            return dblReturnValue;
        }

        /// <summary>
        /// Looks up the ingredient amount per dispensed unit for a fixed list of medication codes,
        /// compared as exact strings. Several codes share a strength. Any code not listed,
        /// including null, returns 0, which makes AverageDailyDose return 0 for that order.
        /// </summary>
        public static double MedicationStrengthPerUnit(string Code)
        {
            double intReturnValue = 0;

            switch (Code)
            {
                case "198196":
                    intReturnValue = 0.1;
                    break;
                case "198197":
                    intReturnValue = 0.25;
                    break;
                case "393245":
                    intReturnValue = 0.05;
                    break;
                case "245273":
                    intReturnValue = 0.0625;
                    break;
                case "204504":
                    intReturnValue = 0.1;
                    break;
                case "197604":
                    intReturnValue = 0.125;
                    break;
                case "1441565":
                    intReturnValue = 0.1875;
                    break;
                case "197606":
                    intReturnValue = 0.25;
                    break;
                case "104208":
                    intReturnValue = 0.25;
                    break;
                case "966787":
                    intReturnValue = 3;
                    break;
                case "966793":
                    intReturnValue = 6;
                    break;
                case "1000048":
                    intReturnValue = 10;
                    break;
                case "1000054":
                    intReturnValue = 10;
                    break;
                case "1000070":
                    intReturnValue = 25;
                    break;
                case "1000076":
                    intReturnValue = 50;
                    break;
                case "1000097":
                    intReturnValue = 75;
                    break;
                case "1000058":
                    intReturnValue = 100;
                    break;
                case "1000064":
                    intReturnValue = 150;
                    break;
            }

            return intReturnValue;
        }

        /// <summary>
        /// Returns an order from the given value set that starts in the period when the patient has
        /// more than one such order, otherwise null. A single order with RepeatNumber above 1 is
        /// enough on its own. Otherwise the first match is returned, provided some other match
        /// differs from it in both SourceId and EffectiveTime.Low. Numerator1 also passes the
        /// returned order to AverageDailyDose.
        /// </summary>
        public static MedicationRef MoreThanOneOrderExists(PatientRoot patient, MeasurementPeriod period, string medication)
        {
            // Where is deferred, so the filter runs again for Any and for each FirstOrDefault
            // below; "first" always follows the order of patient.MedicationsOrdered.
            IEnumerable<MedicationRef> meds = patient.MedicationsOrdered.Where(
                c => c.StartsDuring(period) &&
                     c.ActivityCode.ValueSets.Contains(medication));

            if (meds.Any())
            {
                // A RepeatNumber of 2 means the order itself covers more than one fill, so it
                // qualifies without a second order; a RepeatNumber of 1 or an empty one does not.
                var med = meds.FirstOrDefault(f => !string.IsNullOrEmpty(f.RepeatNumber) && f.RepeatNumber.ToDouble() > 1);

                if (med != null)
                    return med;

                // Cannot be null here because Any above was true.
                med = meds.FirstOrDefault();

                // Look for two distinct prescriptions
                var distinctMed = meds.FirstOrDefault(m => m.SourceId != med.SourceId && m.EffectiveTime.Low != med.EffectiveTime.Low);

                // Both fields must differ, so two entries sharing a SourceId, or two with the same
                // start, count as one prescription. Example: orders on different dates with
                // different SourceIds qualify, while a duplicate entry of one order does not.
                if (distinctMed != null)
                    return med;
            }

            // Reached with no matching order, or with matches that never form a second distinct
            // prescription.
            return null;
        }

        /// <summary>
        /// True when any of three conditions holds: a repeated high-risk order, more than 90
        /// anti-infective days, or a high average daily dose. All category flags are computed
        /// before they are combined, so every check runs even after one succeeds.
        /// </summary>
        public static bool Numerator1(PatientRoot patient, MeasurementPeriod period)
        {
            // High-Risk Medications
            bool exists_AnticholinergicsFirstGenerationAntihistamines = MoreThanOneOrderExists(patient, period, MedicationOrder_AnticholinergicsFirstGenerationAntihistamines) != null;
            bool exists_AnticholinergicsAntiParkinsonAgents = MoreThanOneOrderExists(patient, period, MedicationOrder_AnticholinergicsAntiParkinsonAgents) != null;
            bool exists_Antispasmodics = MoreThanOneOrderExists(patient, period, MedicationOrder_Antispasmodics) != null;
            bool exists_Antithrombotic = MoreThanOneOrderExists(patient, period, MedicationOrder_Antithrombotic) != null;
            bool exists_CardiovascularAlphaAgonistsCentral = MoreThanOneOrderExists(patient, period, MedicationOrder_CardiovascularAlphaAgonistsCentral) != null;
            bool exists_CardiovascularOther = MoreThanOneOrderExists(patient, period, MedicationOrder_CardiovascularOther) != null;
            bool exists_CentralNervousSystemAntidepressants = MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemAntidepressants) != null;
            bool exists_CentralNervousSystemBarbiturates = MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemBarbiturates) != null;
            bool exists_CentralNervousSystemVasodilators = MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemVasodilators) != null;
            bool exists_CentralNervousSystemOther = MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemOther) != null;
            bool exists_EndocrineSystemEstrogensProgestins = MoreThanOneOrderExists(patient, period, MedicationOrder_EndocrineSystemEstrogensProgestins) != null;
            bool exists_EndocrineSystemSulfonylureaslongDration = MoreThanOneOrderExists(patient, period, MedicationOrder_EndocrineSystemSulfonylureaslongDration) != null;
            bool exists_EndocrineSystemOther = MoreThanOneOrderExists(patient, period, MedicationOrder_EndocrineSystemOther) != null;
            bool exists_NonbenzodiazepineHypnotics = MoreThanOneOrderExists(patient, period, MedicationOrder_NonbenzodiazepineHypnotics) != null;
            bool exists_PainMedicationsSkeletalMuscleRelaxants = MoreThanOneOrderExists(patient, period, MedicationOrder_PainMedicationsSkeletalMuscleRelaxants) != null;
            bool exists_PainMedicationsOther = MoreThanOneOrderExists(patient, period, MedicationOrder_PainMedicationsOther) != null;

            // Any one of the sixteen category flags is enough. Benzodiazepine, Antipsychotic,
            // Reserpine, Digoxin and Doxepin orders are not among them; the last three count only
            // through the dose tests below.
            bool exists_HighRiskMedication = exists_AnticholinergicsFirstGenerationAntihistamines || exists_AnticholinergicsAntiParkinsonAgents ||
                                         exists_Antispasmodics || exists_Antithrombotic || exists_CardiovascularAlphaAgonistsCentral ||
                                         exists_CardiovascularOther || exists_CentralNervousSystemAntidepressants || exists_CentralNervousSystemBarbiturates ||
                                         exists_CentralNervousSystemVasodilators || exists_CentralNervousSystemOther || exists_EndocrineSystemEstrogensProgestins ||
                                         exists_EndocrineSystemSulfonylureaslongDration || exists_EndocrineSystemOther || exists_NonbenzodiazepineHypnotics ||
                                         exists_PainMedicationsSkeletalMuscleRelaxants || exists_PainMedicationsOther;


            // Cumulative Medication
            bool exists_CumulativeMedicationDuration = patient.MedicationsOrdered.Where(
                                         m => m.ActivityCode.ValueSets.Contains(MedicationOrder_AntiInfectivesOther) && m.StartsDuring(period))
                                         .Sum(s =>
                                         {
                                             // Each order contributes fills times days per fill,
                                             // where fills is one plus RepeatNumber. Unlike
                                             // MoreThanOneOrderExists, every matching order in the
                                             // period is summed, so one order can qualify alone:
                                             // DaysSupply 30 with RepeatNumber 3 gives 4 × 30 =
                                             // 120 > 90, while RepeatNumber 2 gives exactly 90,
                                             // which does not.
                                             double fills = 1 + (string.IsNullOrEmpty(s.RepeatNumber) ? 0 : s.RepeatNumber.ToDouble());

                                             if (!string.IsNullOrEmpty(s.DaysSupply))
                                                 return fills * s.DaysSupply.ToDouble();

                                             // When days are derived from Supply, Dosage and
                                             // Period, the result is also multiplied by fills.
                                             if (!string.IsNullOrEmpty(s.Supply) && !string.IsNullOrEmpty(s.Dosage) && s.Period != null)
                                             {
                                                 // Example: Supply 30, Dosage 1 and Period 1 "d" give
                                                 // 1 dose per day, so 30 days per fill; with
                                                 // RepeatNumber 2 that is 3 × 30 = 90.
                                                 double dosesPerDay = s.Dosage.ToDouble() * CMDQuantityToDaily(s.Period);
                                                 // Skips the division when the unit is unrecognised
                                                 // or Dosage is 0, so such orders add nothing.
                                                 if (dosesPerDay != 0)
                                                     return fills * s.Supply.ToDouble() / dosesPerDay;
                                             }

                                             // An order with neither DaysSupply nor all of Supply,
                                             // Dosage and Period adds 0 days.
                                             return 0d;
                                         }) > 90;


            // High Dosage Medications
            bool exists_HighDosageMedication = false;

            // Reserpine Oral Dose
            MedicationRef med_Reserpine = MoreThanOneOrderExists(patient, period, MedicationOrder_Reserpine);

            // Only an order that passes the two-order test is dose-checked, and only the one order
            // returned by MoreThanOneOrderExists is measured. The comparison is strict, so exactly
            // 0.1 does not qualify.
            if (med_Reserpine != null && AverageDailyDose(med_Reserpine) > 0.1)
                exists_HighDosageMedication = true;

            // Digoxin Oral Dose
            MedicationRef med_Digoxin = MoreThanOneOrderExists(patient, period, MedicationOrder_Digoxin);

            // Example: strength 0.25, Supply 30 and DaysSupply 30 give 0.25, which exceeds 0.125
            // and qualifies.
            if (med_Digoxin != null && AverageDailyDose(med_Digoxin) > 0.125)
                exists_HighDosageMedication = true;

            // Doxepin Oral Dose
            MedicationRef med_Doxepin = MoreThanOneOrderExists(patient, period, MedicationOrder_Doxepin);

            // Example: strength 6 with one unit a day gives exactly 6, which does not qualify; two
            // units a day give 12, which does.
            if (med_Doxepin != null && AverageDailyDose(med_Doxepin) > 6)
                exists_HighDosageMedication = true;

            // The three groups are alternatives; no group needs another.
            if (exists_HighRiskMedication || exists_CumulativeMedicationDuration || exists_HighDosageMedication)
                return true;

            return false;
        }

        /// <summary>
        /// True when a two-order antipsychotic or benzodiazepine pattern is matched by a diagnosis
        /// from the related sets that overlaps a look-back window. The three cases split on which
        /// of the two patterns hold, so when neither holds every case is false.
        /// </summary>
        public static bool NumeratorExclusion2(PatientRoot patient, MeasurementPeriod period)
        {
            // Check for any antipsychotics
            var antipsychoticInterval = new EventRef()
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddYears(-1)
                }
            };

            // The window starts one year before the period's start and ends at the earliest
            // antipsychotic order starting in the period. With no such order, High stays unset.
            var antipsychoticMed = patient.MedicationsOrdered.Where(
                mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic))
                .OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();

            if (antipsychoticMed != null)
                antipsychoticInterval.EffectiveTime.High = antipsychoticMed.EffectiveTime.Low;

            // Needs an antipsychotic order starting in the period, paired with an antipsychotic
            // order lying within the period that it relates to through StartsAfterEnd with a day
            // unit, the low bound and a count of 1. Numerator2 holds the same expression, so the
            // two methods agree on this pattern only while both copies match.
            bool isAnthropotecMonotherapyMelancholia = patient.MedicationsOrdered.Any(
                    mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic) &&
                           patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1, true) &&
                                                                  med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)));


            // Check for any benzodiazepines
            var benzodiazepineInterval = new EventRef()
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddYears(-1)
                }
            };

            // Builds the benzodiazepine window the same way, ending at the earliest benzodiazepine
            // order that starts in the period.
            var benzodiazepineMed = patient.MedicationsOrdered.Where(
                mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine))
                .OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();

            if (benzodiazepineMed != null)
                benzodiazepineInterval.EffectiveTime.High = benzodiazepineMed.EffectiveTime.Low;

            // Same pairing test as the antipsychotic one, applied to benzodiazepine orders; it
            // also appears unchanged in Numerator2.
            bool isBenzodiazepineMonotherapyMelancholia = patient.MedicationsOrdered.Any(
                mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine) &&
                       patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1, true) &&
                                                              med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)));


            // Antipsychotic pattern only: a schizophrenia or bipolar diagnosis must overlap the
            // antipsychotic window.
            bool pyschoticDisorderPresent = isAnthropotecMonotherapyMelancholia && !isBenzodiazepineMonotherapyMelancholia && patient.Diagnosis.Any(d => d.Overlaps(antipsychoticInterval) &&
                                                                                                                                                       (d.ActivityCode.ValueSets.Contains(Diagnosis_Schizophrenia) ||
                                                                                                                                                        d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder) ||
                                                                                                                                                        d.ActivityCode.ValueSets.Contains(Diagnosis_OtherBipolarDisorder)));

            // Benzodiazepine pattern only: one of the five benzodiazepine-related diagnoses must
            // overlap the benzodiazepine window.
            bool anxietyDisorderPresent = !isAnthropotecMonotherapyMelancholia && isBenzodiazepineMonotherapyMelancholia && patient.Diagnosis.Any(d => d.Overlaps(benzodiazepineInterval) &&
                                                                                                                                                        (d.ActivityCode.ValueSets.Contains(Diagnosis_SeizureDisorder) ||
                                                                                                                                                         d.ActivityCode.ValueSets.Contains(Diagnosis_REMSleepBehaviorDisorder) ||
                                                                                                                                                         d.ActivityCode.ValueSets.Contains(Diagnosis_BenzodiazepineWithdrawal) ||
                                                                                                                                                         d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholWithdrawal) ||
                                                                                                                                                         d.ActivityCode.ValueSets.Contains(Diagnosis_GeneralizedAnxietyDisorder)));

            // Both patterns present: both diagnosis groups must be found, each overlapping its own
            // window. The two single-pattern cases are false here, so a patient with both patterns
            // but only one diagnosis group is not excluded.
            bool pyschoticDisorderAndAnxietyDisorderPresent = isAnthropotecMonotherapyMelancholia && isBenzodiazepineMonotherapyMelancholia && patient.Diagnosis.Any(d => d.Overlaps(benzodiazepineInterval) &&
                                                                                                                                                                         (d.ActivityCode.ValueSets.Contains(Diagnosis_SeizureDisorder) ||
                                                                                                                                                                          d.ActivityCode.ValueSets.Contains(Diagnosis_REMSleepBehaviorDisorder) ||
                                                                                                                                                                          d.ActivityCode.ValueSets.Contains(Diagnosis_BenzodiazepineWithdrawal) ||
                                                                                                                                                                          d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholWithdrawal) ||
                                                                                                                                                                          d.ActivityCode.ValueSets.Contains(Diagnosis_GeneralizedAnxietyDisorder))) &&
                                                                                                                                                                         patient.Diagnosis.Any(d => d.Overlaps(antipsychoticInterval) && (d.ActivityCode.ValueSets.Contains(Diagnosis_Schizophrenia) ||
                                                                                                                                                                                                                                              d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder) ||
                                                                                                                                                                                                                                              d.ActivityCode.ValueSets.Contains(Diagnosis_OtherBipolarDisorder)));

            // Only one of the three cases can hold for a given pair of pattern flags.
            if (pyschoticDisorderPresent || anxietyDisorderPresent || pyschoticDisorderAndAnxietyDisorderPresent)
                return true;

            return false;
        }

        /// <summary>
        /// True when either two-order pattern exists, with no diagnosis test; NumeratorExclusion2
        /// decides separately which of these patients also have a qualifying diagnosis.
        /// </summary>
        public static bool Numerator2(PatientRoot patient, MeasurementPeriod period)
        {
            bool isAnthropotecMonotherapyMelancholia = patient.MedicationsOrdered.Any(
                    mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic) &&
                           patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1, true) &&
                                                                  med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)));

            bool isBenzodiazepineMonotherapyMelancholia = patient.MedicationsOrdered.Any(
                mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine) &&
                       patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1, true) &&
                                                              med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)));

            // Either pattern alone is enough; the diagnosis tests in NumeratorExclusion2 play no
            // part here.
            if (isAnthropotecMonotherapyMelancholia || isBenzodiazepineMonotherapyMelancholia)
                return true;

            return false;
        }
    }
}
