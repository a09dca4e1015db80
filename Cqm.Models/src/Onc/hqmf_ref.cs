using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;

namespace Cqm.Models.Onc
{
    public class HqmfRef
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Id { get; set; }
        public string SetId { get; set; }
        public string Version { get; set; }
        public MeasureScoring Scoring { get; set; }
        public MeasureAttributeRef IPOP { get; set; }
        public MeasureAttributeRef DENOM { get; set; }
        public MeasureAttributeRef NUMER { get; set; }
        public MeasureAttributeRef DENEXCEP { get; set; }
        public MeasureAttributeRef DENEX { get; set; }
        public MeasureAttributeRef NUMEX { get; set; }
        public MeasureAttributeRef MSRPOPL { get; set; }
        public MeasureAttributeRef MSRPOPLEX { get; set; }
        public MeasureAttributeRef MOBS { get; set; }
        public MeasureAttributeRef MSRAGG { get; set; }
        public MeasureAttributeRef RAT { get; set; }
        public MeasureAttributeRef IDUR { get; set; }
        public MeasureAttributeRef CRS { get; set; }
        public MeasureAttributeRef STRAT { get; set; }

        public List<string> PatientPopulationIds { get; set; }
        public List<string> DenominatorIds { get; set; }
        public List<string> NumeratorIds { get; set; }
        public List<string> DenominatorExclusionIds { get; set; }
        public List<string> DenominatorExceptionIds { get; set; }
        public List<string> NumeratorExclusionIds { get; set; }
        public List<string> StratificationIds { get; set; }
        public List<string> MeasurePopulationIds { get; set; }
        public List<string> MeasureObservationIds { get; set; }
        public List<string> MeasureObservationFormulas { get; set; }
        public List<string> ValueSets { get; set; }


        public override string ToString()
        {
            // Fields are joined by newlines, so a null field shows up as an empty line.
            return Id + "\n" + SetId + "\n" + Version + "\n" + Title + "\n" + Description;
        }

        /// <summary>
        /// Each entry is one population group; the group index used by the lookup methods is its
        /// position in this list.
        /// </summary>
        public List<PopulationCriteriaRef> Populations { get; set; }

        public string ObservationGuid { get; set; }


        /// <summary>
        /// Retrieve GUID for a given population within a population group
        /// </summary>
        /// <param name="populationIndex">Index of the population group</param>
        /// <param name="populationCode">Population key, i.e. "IPP" or "DENOM" etc.</param>
        /// <returns>GUID for the population specified</returns>
        public string GetPopulationId(int populationIndex, string populationCode)
        {
            return Populations[populationIndex].Populations.First(x => x.Code == populationCode).Guid;
        }

        /// <summary>
        /// Both indexes are zero-based and are not range-checked, so a wrong index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string GetStratificationId(int populationIndex, int stratificationIndex)
        {
            return Populations[populationIndex].Stratifications[stratificationIndex].Guid;
        }

        /// <summary>
        /// Check if a population exists for given index
        /// </summary>
        /// <param name="populationCode">Code of population to check, i.e. "IPP" or "DENOM" etc.</param>
        /// <param name="index">Index of population group to check within</param>
        /// <returns>Whether or not the population is present</returns>
        public bool PopulationExists(string populationCode, int index)
        {
            return Populations[index].Populations.Any(x => x.Code == populationCode);
        }
    }

    public class MeasureAttributeRef
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return Code + " : " + Name + "\n" + Description;
        }
    }

    public class PopulationCriteriaRef
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public List<PopulationItemRef> Populations { get; set; }
        public List<PopulationItemRef> Stratifications { get; set; }
    }
    /// <summary>
    /// A population name and GUID specific to a given hqmf
    /// </summary>
    public class PopulationItemRef
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
    }
}
