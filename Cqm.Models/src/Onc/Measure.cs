/*
 * Enumerations that classify measures by target population, performance year, target setting and
 * quality domain. Every enum except MeasurePerformanceYear begins with None, which makes None its
 * default zero value.
 */
using Cqm.Models.Core;

namespace Cqm.Models.Onc
{
    public enum MeasurePopulation
    {
        None,
        Adult,
        Pediatric,
        Both
    }
    public enum MeasurePerformanceYear
    {
        /// <summary>
        /// Each member equals its year, so an integer year casts directly:
        /// (MeasurePerformanceYear)2023 is Year2023. A default instance is 0, which matches no
        /// member.
        /// </summary>
        Year2021 = 2021,
        Year2022 = 2022,
        Year2023 = 2023,
        Year2024 = 2024,
        Year2025 = 2025,
        Year2026 = 2026
    }
    public enum MeasureTarget
    {
        None,
        EP,
        EH,
        HWM
    }

    public enum NqsDomain
    {
        None,
        /// <summary>
        /// Underscores separate the words of each domain name, so text conversion yields these
        /// exact identifiers.
        /// </summary>
        Patient_and_Family_Engagement,
        Patient_Safety,
        Care_Coordination,
        Population_Public_Health,
        Efficient_Use_of_Healthcare_Resources,
        Clinical_Process_Effectiveness,
        Community_Population_Health,
        Effective_Clinical_Care,
        Communication_and_Care_Coordination,
        Efficiency_and_Cost_Reduction,
        Safety,
        Preventable_Healthcare_Harm,
        Admission_and_Readmissions_to_Hospitals,
        Prevention_and_Treatment_of_Opioid_and_Substance_Use_Disorders,
        Care_is_Personalized_and_Aligned_with_Patients_Goals,
        Preventive_Care,
        HWR_Specific_Core_Clinical_Data_Elements,
        Hospital_Harm
}
}
