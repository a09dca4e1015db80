/*
 * Per-patient contribution records from a measure computation. A MeasureComputeContribution holds
 * LogicContribution entries. Each entry holds PatientContribution rows and optional
 * StratumContribution subgroups, and each subgroup carries its own patient list through
 * ContributionBase. PatientContribution copies demographics from a PatientRef and records
 * population membership as booleans.
 */
using Cqm.Models.Qrda;
using System.Collections.Generic;

namespace Cqm.Models.Core
{
    public class MeasureComputeContribution
    {
        public string Id { get; set; }
        public string ComputeResultId { get; set; }
        public string ReportingPeriod { get; set; }
        public string MeasureId { get; set; }
        
        public List<LogicContribution> Results { get; set; }
    }

    public class ContributionBase
    {
        public ContributionBase()
        {
            
            // Patients starts as an empty list, so derived logic and stratum contributions can add
            // patients without a null check.
            Patients = new List<PatientContribution>();
        }

        public string Name { get; set; }
        public List<PatientContribution> Patients { get; set; }
    }

    public class LogicContribution : ContributionBase
    {
        /// <summary>
        /// The constructor does not set this list, so it stays null until assigned, unlike the
        /// inherited Patients list.
        /// </summary>
        public List<StratumContribution> StratumAggregates { get; set; }
    }

    public class StratumContribution : ContributionBase
    {   
    }

    public class PatientContribution
    {
        public List<string> Strat { get; set; } = new List<string>();


        public PatientContribution()
        {
           
        }

        /// <summary>
        /// Copies the demographic fields from the patient reference. Name goes through ToString, so
        /// a null patient or a null Name throws here.
        /// </summary>
        public PatientContribution(PatientRef patient)
        {
            PatientId = patient.PatientId;
            Name = patient.Name.ToString();
            BirthTime = patient.BirthTime;
            RaceCode = patient.RaceCode;
            EthnicGroupCode = patient.EthnicGroupCode;
            AdministrativeGenderCode = patient.AdministrativeGenderCode;
        }

        public string PatientId { get; set; }
        public string Name { get; set; }
        public DateTime BirthTime { get; set; }
        public string RaceCode { get; set; }
        public string EthnicGroupCode { get; set; }
        public string AdministrativeGenderCode { get; set; }

        /// <summary>
        /// Each population flag is false until something sets it.
        /// </summary>
        public bool Denominator { get; set; }
        public bool DenominatorExclusion { get; set; }
        public bool Numerator { get; set; }
        public bool NumeratorExclusion { get; set; }
        public bool DenominatorException { get; set; }
    
        public bool MeasurePopulation { get; set; }

        public bool MeasurePopulationExclusion { get; set; }
    }
}
