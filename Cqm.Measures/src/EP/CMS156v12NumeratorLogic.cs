/*
 * Decides numerator outcomes from medication orders, diagnoses and the measurement period.
 * MoreThanOneOrderExists is the shared filter: it keeps orders from one value set that start
 * during the period. It returns one representative order only when those orders show a repeat
 * count above 1 or a second distinct order. Numerator1 combines sixteen drug-class checks, a
 * cumulative days-supply total for one value set, and average-daily-dose thresholds for three
 * drugs. AverageDailyDose relies on MedicationStrengthPerUnit and CMDQuantityToDaily for those
 * thresholds. Numerator2 separately tests repeated antipsychotic or benzodiazepine orders,
 * cancelled by listed diagnoses that overlap a look-back interval ending at the first such order.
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
    /// Static helpers; every method reads only its arguments and the constants below.
    /// </summary>
    public static class CMS156v12NumeratorLogic
    {
        /// <summary>
        /// Private value-set identifiers that Numerator1 and Numerator2 match against, independent
        /// of the evaluator's constants of the same names.
        /// </summary>
        private const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";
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
        private const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";
        private const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";
        private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1157";
        private const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";
        private const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";
        private const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";
        private const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";
        private const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";
        // Numerator Criteria 1
        public static double AverageDailyDose(MedicationRef med)
        {
            // Stays 0 for a null order, or when no positive days supply can be found.
            double averageDailyDose = 0;
            if (med != null)
            {
                // Codes missing from the strength table give 0 here, which makes the computed dose
                // 0.
                double strength = MedicationStrengthPerUnit(med.ActivityCode.Code);
                // A present DaysSupply wins. Null or empty is treated as 0 so that the fallback
                // below runs.
                double daysSupplied = !string.IsNullOrEmpty(med.DaysSupply) ? med.DaysSupply.ToDouble() : 0;

                // if no days supplied, calculate the days supplied from the supply and dosage
                if (daysSupplied == 0 && !string.IsNullOrEmpty(med.Supply) && !string.IsNullOrEmpty(med.Dosage) && med.Period != null)
                    daysSupplied = med.Supply.ToDouble() / (med.Dosage.ToDouble() * CMDQuantityToDaily(med.Period));
                // Total strength divided by days. Continuing the example with strength 0.25: 60 ×
                // 0.25 / 30 = 0.5 per day.
                if (daysSupplied > 0)
                    averageDailyDose = (med.Supply.ToDouble() * strength) / daysSupplied;
            }
            return averageDailyDose;
        }
        /// <summary>
        /// Converts "one dose every Period Unit" into doses per day, using 24-hour days, 168-hour
        /// weeks, 720-hour months and 8760-hour years. Example: every 2 wk gives 24/2/168 = 1/14
        /// per day.
        /// </summary>
        public static double CMDQuantityToDaily(MedicationPeriod Quantity)
        {
            double dailyAmt = 0;
            // Units match exactly and case-sensitively. Any unit not listed leaves the result at
            // 0.
            switch (Quantity.Unit)
            {
                // Each unit appears as an abbreviation, a singular word and a plural word, and all
                // three forms map to the same formula.
                case "h": dailyAmt = 24 / Quantity.Period; break;
                // 24/Period×60 equals 1440/Period. Example: every 6 min gives 24/6×60 = 240 doses
                // per day.
                case "min": dailyAmt = 24 / Quantity.Period * 60; break;
                case "s": dailyAmt = 24 / Quantity.Period * 60 * 60; break;
                case "d": dailyAmt = 24 / Quantity.Period / 24; break;
                case "wk": dailyAmt = 24 / Quantity.Period / 168; break;
                case "mo": dailyAmt = 24 / Quantity.Period / 720; break;
                case "a": dailyAmt = 24 / Quantity.Period / 8760; break;
                case "hour": dailyAmt = 24 / Quantity.Period; break;
                case "minute": dailyAmt = 24 / Quantity.Period * 60; break;
                case "second": dailyAmt = 24 / Quantity.Period * 60 * 60; break;
                case "day": dailyAmt = 24 / Quantity.Period / 24; break;
                case "week": dailyAmt = 24 / Quantity.Period / 168; break;
                case "month": dailyAmt = 24 / Quantity.Period / 720; break;
                case "year": dailyAmt = 24 / Quantity.Period / 8760; break;
                case "hours": dailyAmt = 24 / Quantity.Period; break;
                case "minutes": dailyAmt = 24 / Quantity.Period * 60; break;
                case "seconds": dailyAmt = 24 / Quantity.Period * 60 * 60; break;
                case "days": dailyAmt = 24 / Quantity.Period / 24; break;
                case "weeks": dailyAmt = 24 / Quantity.Period / 168; break;
                case "months": dailyAmt = 24 / Quantity.Period / 720; break;
                case "years": dailyAmt = 24 / Quantity.Period / 8760; break;
            }
            return dailyAmt;
        }
        /// <summary>
        /// Looks up a fixed per-unit strength by medication code. Codes not listed return 0, and a
        /// 0 strength gives a 0 average dose, which never exceeds a positive threshold in
        /// Numerator1.
        /// </summary>
        public static double MedicationStrengthPerUnit(string Code)
        {
            double strength = 0;
            switch (Code)
            {
                case "198196": strength = 0.1; break;
                case "198197": strength = 0.25; break;
                case "393245": strength = 0.05; break;
                case "245273": strength = 0.0625; break;
                case "204504": strength = 0.1; break;
                case "197604": strength = 0.125; break;
                case "1441565": strength = 0.1875; break;
                case "197606": strength = 0.25; break;
                case "104208": strength = 0.25; break;
                case "966787": strength = 3; break;
                case "966793": strength = 6; break;
                case "1000048": strength = 10; break;
                case "1000054": strength = 10; break;
                case "1000070": strength = 25; break;
                case "1000076": strength = 50; break;
                case "1000097": strength = 75; break;
                case "1000058": strength = 100; break;
                case "1000064": strength = 150; break;
            }
            return strength;
        }
        /// <summary>
        /// Returns the earliest qualifying order when the orders suggest repeated use, otherwise
        /// null. Callers only test for null or pass the result to AverageDailyDose.
        /// </summary>
        public static MedicationRef MoreThanOneOrderExists(PatientRoot patient, MeasurementPeriod period, string medication)
        {
            // Where is deferred, so each later Any or FirstOrDefault runs this filter over
            // MedicationsOrdered again.
            IEnumerable<MedicationRef> medOrder = patient.MedicationsOrdered.Where(make => make.StartsDuring(period) && make.ActivityCode.ValueSets.Contains(medication));
            if (medOrder.Any())
            {
                // After sorting, "first" means the earliest start. OrderBy is stable, so ties keep
                // their input order.
                medOrder = medOrder.OrderBy(s => s.EffectiveTime.Low);
                // A single order with a repeat number above 1 (e.g. "2") is enough on its own and
                // is returned at once, even when no other order exists.
                var firstOrder = medOrder.FirstOrDefault(f => !string.IsNullOrEmpty(f.RepeatNumber) && f.RepeatNumber.ToDouble() > 1);

                if (firstOrder != null)
                    return firstOrder;

                // Otherwise the earliest order counts only if another order differs from it in
                // both SourceId and start time. Entries that share a start time or a SourceId with
                // the earliest order are not a second order.
                firstOrder = medOrder.FirstOrDefault();
                if (medOrder.FirstOrDefault(m => m.SourceId != firstOrder.SourceId && m.EffectiveTime.Low != firstOrder.EffectiveTime.Low) != null)
                    return firstOrder;
            }
            return null;
        }
        /// <summary>
        /// True if any of three independent tests passes: a repeated order in one of sixteen
        /// classes, more than 90 cumulative anti-infective days, or a dose above threshold for one
        /// of three drugs.
        /// </summary>
        public static Boolean Numerator1(PatientRoot patient, MeasurementPeriod period)
        {
            // Stops at the first class with a qualifying order pattern. The order of this list
            // affects only how much work is done, not the result.
            var r = MoreThanOneOrderExists(patient, period, MedicationOrder_AnticholinergicsFirstGenerationAntihistamines) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_AnticholinergicsAntiParkinsonAgents) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_Antispasmodics) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_Antithrombotic) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_CardiovascularAlphaAgonistsCentral) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_CardiovascularOther) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemAntidepressants) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemBarbiturates) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemVasodilators) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_CentralNervousSystemOther) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_EndocrineSystemEstrogensProgestins) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_EndocrineSystemSulfonylureaslongDration) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_EndocrineSystemOther) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_NonbenzodiazepineHypnotics) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_PainMedicationsSkeletalMuscleRelaxants) != null
                || MoreThanOneOrderExists(patient, period, MedicationOrder_PainMedicationsOther) != null;

            // Totals days covered by anti-infective orders that start in the period. Each order
            // counts as 1 + RepeatNumber fills of its days supply. When DaysSupply is missing,
            // days come from Supply / (Dosage × doses per day), and the order adds 0 when neither
            // can be computed. Example: RepeatNumber "2" with DaysSupply "30" gives 3 × 30 = 90.
            var daysSupplied = patient.MedicationsOrdered.Where(m => m.ActivityCode.ValueSets.Contains(MedicationOrder_AntiInfectivesOther) && m.StartsDuring(period)).Sum(s =>
            {
                double sum = 1;
                if (!string.IsNullOrEmpty(s.RepeatNumber))
                    sum += s.RepeatNumber.ToDouble();
                if (!string.IsNullOrEmpty(s.DaysSupply))
                    return sum * s.DaysSupply.ToDouble();
                else if (!string.IsNullOrEmpty(s.Supply) && !string.IsNullOrEmpty(s.Dosage) && s.Period != null && s.Dosage.ToDouble() * CMDQuantityToDaily(s.Period) != 0)
                    return sum * (s.Supply.ToDouble() / (s.Dosage.ToDouble() * CMDQuantityToDaily(s.Period)));
                else
                    return 0;
            });

            // The comparison is strict: the single 90-day order above does not count, but two such
            // orders totalling 180 do.
            r |= daysSupplied > 90;

            // Each of the three drugs counts only when MoreThanOneOrderExists returns an order
            // whose own average daily dose exceeds that drug's threshold. Other orders of the same
            // drug are not averaged in.
            var r2 = false;
            var medOrder = MoreThanOneOrderExists(patient,period, MedicationOrder_Reserpine);
            if (medOrder != null)
            {
                // Example: at strength 0.1 per unit, 30 units over 30 days averages 0.1 and does
                // not pass, while 60 units over 30 days gives 0.2 and does.
                if (AverageDailyDose(medOrder) > 0.1)
                    r2 = true;
            }
            medOrder = MoreThanOneOrderExists(patient, period, MedicationOrder_Digoxin);
            if (medOrder != null)
            {
                if (AverageDailyDose(medOrder) > 0.125)
                    r2 = true;
            }
            medOrder = MoreThanOneOrderExists(patient, period, MedicationOrder_Doxepin);
            if (medOrder != null)
            {
                if (AverageDailyDose(medOrder) > 6)
                    r2 = true;
            }

            // r2 can only add to r; it never undoes an earlier success.
            r |= r2;
            if (r)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns true when either the antipsychotic test or the benzodiazepine test holds. Each
        /// test is cancelled only by its own diagnoses.
        /// </summary>
        public static bool Numerator2(PatientRoot patient, MeasurementPeriod period)
        {
            // Starts as a zero-length interval one year before the period start, and stays that
            // way when no antipsychotic order starts in the period.
            var antipsychoticInterval = new EventRef()
            {
                EffectiveTime = new DateRangeRef() { Low = period.EffectiveTime.Low.AddYears(-1), High = period.EffectiveTime.Low.AddYears(-1) }
            };
            // Numerator 2
            var antiPsychoticOrderFirst = patient.MedicationsOrdered.Where(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)).OrderBy(p => p.EffectiveTime.Low).FirstOrDefault();
            if (antiPsychoticOrderFirst != null)
            {
                // Moves the end to the earliest antipsychotic order start, so the interval runs
                // from one year before the period start up to that order.
                antipsychoticInterval.EffectiveTime.High = antiPsychoticOrderFirst.EffectiveTime.Low;
            }

            // True when some antipsychotic order starting in the period satisfies
            // StartsAfterEnd(med, Day, Low, 1) against an antipsychotic order lying During the
            // period. The exact day comparison is inside that helper.
            var r2 = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic) && patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1)
            && med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)));
            // A schizophrenia or bipolar diagnosis overlapping the look-back interval cancels the
            // antipsychotic result. &= can only clear r2, never set it.
            r2 &= !patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(Diagnosis_Schizophrenia) 
                || d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder)
                || d.ActivityCode.ValueSets.Contains(Diagnosis_OtherBipolarDisorder)) 
                && d.Overlaps(antipsychoticInterval));

            // Numerator 3
             var benzodiazepineInterval = new EventRef()
            {
                EffectiveTime = new DateRangeRef() { Low = period.EffectiveTime.Low.AddYears(-1), High = period.EffectiveTime.Low.AddYears(-1) }
            };
            // Anchors the benzodiazepine interval on the earliest benzodiazepine order in the
            // period, built the same way as the antipsychotic interval.
            var benzodiazepineOrderFirst = patient.MedicationsOrdered.Where(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)).OrderBy(p => p.EffectiveTime.Low).FirstOrDefault();
            if (benzodiazepineOrderFirst != null)
            {
                benzodiazepineInterval.EffectiveTime.High = benzodiazepineOrderFirst.EffectiveTime.Low;
            }

            var r3 = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine) && patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1)
            && med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)));
            // Any of these five diagnoses overlapping the benzodiazepine interval cancels r3 only
            // and has no effect on r2.
            r3 &= !patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(Diagnosis_SeizureDisorder) 
                || d.ActivityCode.ValueSets.Contains(Diagnosis_REMSleepBehaviorDisorder)
                || d.ActivityCode.ValueSets.Contains(Diagnosis_BenzodiazepineWithdrawal) 
                || d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholWithdrawal) 
                || d.ActivityCode.ValueSets.Contains(Diagnosis_GeneralizedAnxietyDisorder))
                && d.Overlaps(benzodiazepineInterval));
            // Either drug family alone is enough for a true result.
            if (r2 || r3)
                return true;
            else
                return false;
        }
    }
}
