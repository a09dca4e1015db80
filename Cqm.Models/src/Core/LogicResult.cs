/*
 * Collects one named evaluation result for a single measure subject: population counts, stratum
 * outcomes, observation values, and lists of encounter, diagnosis, result and medication
 * references keyed by string. The subject fixed at construction limits the counts. For a Patient
 * subject, each population setter accepts only 0 or 1. Every population has a uint setter that
 * applies this limit and an int overload that rejects negatives and then delegates to it.
 * Observation lists stay null until set.
 */
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;

namespace Cqm.Models.Core
{
    public class LogicResult
    {
        /// <summary>
        /// Fixed at construction and checked by every uint population setter to cap counts at 1 for
        /// a Patient subject.
        /// </summary>
        private MeasureSubject Subject;

        public string Name { get; set; }
        /// <summary>
        /// Public fields, each created empty, so callers can add to them without null checks.
        /// </summary>
        public Dictionary<string, List<EncounterRef>> Encounters = new Dictionary<string, List<EncounterRef>>();
        public Dictionary<string, List<DiagnosisRef>> Diagnosis = new Dictionary<string, List<DiagnosisRef>>();
        public Dictionary<string, List<ResultActivityRef>> Results = new Dictionary<string, List<ResultActivityRef>>();
        public Dictionary<string, List<MedicationRef>> Medications = new Dictionary<string, List<MedicationRef>>();
        public Dictionary<string, object> Tuples = new Dictionary<string, object>();
        public PatientRef Patient { get; set; }
        /// <summary>
        /// Setters are private, so counts change only through the Set methods, where the subject
        /// limit and sign checks apply.
        /// </summary>
        public uint PatientPopulationCount { get; private set; }
        public uint DenominatorCount { get; private set; }
        public uint DenominatorExclusionCount { get; private set; }
        public uint NumeratorCount { get; private set; }
        public uint DenominatorExceptionCount { get; private set; }
        public uint NumeratorExclusionCount { get; private set; }
        public List<string> ProportionStratumResults = new List<string>();
        public Dictionary<string, uint> VariableStratumResultsIPOP = new Dictionary<string, uint>();
        public Dictionary<string, uint> VariableStratumResultsMSRPOPL = new Dictionary<string, uint>();
        public Dictionary<string, uint> VariableStratumResultsMSRPOPLEX = new Dictionary<string, uint>();
        public uint MeasurePopulationCount { get; private set; }
        public uint MeasurePopulationExclusionCount { get; private set; }
        /// <summary>
        /// Null until their setter runs; the constructor does not create these lists.
        /// </summary>
        public List<float> MeasureObservationResults { get; private set; }
        public List<float> MeasureDenomObservationResults { get; private set; }
        public List<float> MeasureNumerObservationResults { get; private set; }
        public Dictionary<string, List<float>> MeasureObservationStratumResults { get; private set; }

        /// <summary>
        /// MeasurePopulationCount and MeasurePopulationExclusionCount are not assigned here and
        /// keep the uint default of zero.
        /// </summary>
        public LogicResult(MeasureSubject subject)
        {
            Subject = subject;

            PatientPopulationCount = 0;
            DenominatorCount = 0;
            DenominatorExclusionCount = 0;
            NumeratorCount = 0;
            DenominatorExceptionCount = 0;
            NumeratorExclusionCount = 0;
        }

        /// <summary>
        /// With no argument the count becomes 1. On a Patient subject any count above 1 throws
        /// ArgumentException; other subjects accept any count.
        /// </summary>
        public void SetPatientPopulation(uint count = 1)
        {
            if (Subject == MeasureSubject.Patient && count > 1)
            {
                throw new ArgumentException("Count must be 1 for Patient count measures");
            }

            PatientPopulationCount = count;
        }
        /// <summary>
        /// An int literal such as SetPatientPopulation(2) binds to this overload. 2 passes the sign
        /// check, becomes 2u, and the uint overload then throws for a Patient subject. Negatives
        /// are rejected before the cast, which would otherwise wrap to a huge uint.
        /// </summary>
        public void SetPatientPopulation(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Patient population count cannot be negative");
            }

            SetPatientPopulation((uint)count);
        }

        /// <summary>
        /// Same rule as SetPatientPopulation: at most 1 for a Patient subject, and no argument sets
        /// 1.
        /// </summary>
        public void SetDenominator(uint count = 1)
        {
            if (Subject == MeasureSubject.Patient && count > 1)
            {
                throw new ArgumentException("Count must be 1 for Patient count measures");
            }

            DenominatorCount = count;
        }
        public void SetDenominator(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Denominator cannot be negative");
            }

            SetDenominator((uint)count);
        }

        /// <summary>
        /// Overwrites rather than adds: calling this twice with 1 leaves the count at 1.
        /// </summary>
        public void SetDenominatorExclusion(uint count = 1)
        {
            if (Subject == MeasureSubject.Patient && count > 1)
            {
                throw new ArgumentException("Count must be 1 for Patient count measures");
            }

            DenominatorExclusionCount = count;
        }
        public void SetDenominatorExclusion(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Denominator exclusion cannot be negative");
            }

            SetDenominatorExclusion((uint)count);
        }

        public void SetNumerator(uint count = 1)
        {
            if (Subject == MeasureSubject.Patient && count > 1)
            {
                throw new ArgumentException("Count must be 1 for Patient count measures");
            }

            NumeratorCount = count;
        }
        public void SetNumerator(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Numerator cannot be negative");
            }

            SetNumerator((uint)count);
        }

        public void SetNumeratorExclusion(uint count = 1)
        {
            if (Subject == MeasureSubject.Patient && count > 1)
            {
                throw new ArgumentException("Count must be 1 for Patient count measures");
            }

            NumeratorExclusionCount = count;
        }
        public void SetNumeratorExclusion(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Numerator exclusion cannot be negative");
            }

            SetNumeratorExclusion((uint)count);
        }

        public void SetDenominatorException(uint count = 1)
        {
            if (Subject == MeasureSubject.Patient && count > 1)
            {
                throw new ArgumentException("Count must be 1 for Patient count measures");
            }

            DenominatorExceptionCount = count;
        }
        public void SetDenominatorException(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Denominator exception cannot be negative");
            }

            SetDenominatorException((uint)count);
        }

        /// <summary>
        /// Appends, so repeating a stratum records it twice, and call order is kept.
        /// </summary>
        public void SetStratum(string stratumName)
        {
            ProportionStratumResults.Add(stratumName);
        }

        /// <summary>
        /// Indexer assignment: a repeated stratum name replaces its earlier count instead of
        /// throwing.
        /// </summary>
        public void SetStratumIPOP(string stratumName, uint count)
        {
            VariableStratumResultsIPOP[stratumName] = count;
        }

        public void SetStratumMSRPOPL(string stratumName, uint count)
        {
            VariableStratumResultsMSRPOPL[stratumName] = count;
        }

        public void SetStratumMSRPOPLEX(string stratumName, uint count)
        {
            VariableStratumResultsMSRPOPLEX[stratumName] = count;
        }

        /// <summary>
        /// Neither overload checks the subject, so a Patient subject can hold a count above 1 here.
        /// </summary>
        public void SetMeasurePopulation(uint count)
        {
            MeasurePopulationCount = count;
        }
        /// <summary>
        /// Rejects negatives, then assigns the cast value directly instead of calling the uint
        /// overload.
        /// </summary>
        public void SetMeasurePopulation(int count)
        {
            if (count < 0)
            {
                throw new InvalidOperationException("Measure population cannot be negative");
            }

            MeasurePopulationCount = (uint)count;
        }

        /// <summary>
        /// Stores the given list as is; passing null sets the property back to null.
        /// </summary>
        public void SetMeasureObservationResult(List<float> result)
        {
            MeasureObservationResults = result;
        }

        public void SetMeasureDenomObservationResult(List<float> result)
        {
            MeasureDenomObservationResults = result;
        }

        public void SetMeasureNumerObservationResult(List<float> result)
        {
            MeasureNumerObservationResults = result;
        }

        /// <summary>
        /// The map is created on first use. Dictionary.Add throws ArgumentException for a stratum
        /// already present, so each stratum can be set only once per result.
        /// </summary>
        public void SetMeasureObservationStratumResult(string stratum, List<float> result)
        {
            if (MeasureObservationStratumResults == null)
            {
                MeasureObservationStratumResults = new Dictionary<string, List<float>>();
            }
            MeasureObservationStratumResults.Add(stratum, result);
        }

        /// <summary>
        /// Takes only uint, with no subject check.
        /// </summary>
        public void SetMeasurePopulationExclusion(uint count)
        {
            MeasurePopulationExclusionCount = count;
        }
    }
}
