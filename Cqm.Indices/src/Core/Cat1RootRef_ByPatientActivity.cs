/*
 * Defines a RavenDB index over Cat1RootRefs documents that lets patients be queried by the months
 * of their dated entries and by provider NPI.
 */
using System.Linq;
using Raven.Client.Documents.Indexes;

namespace Cqm.Indices.Core;

public class Cat1RootRef_ByPatientActivity : AbstractIndexCreationTask
{
    public override string IndexName => "Cat1RootRef/ByPatientActivity";

    public override IndexDefinition CreateIndexDefinition()
    {
        // The map is a raw string: it merges six entry lists and turns each EffectiveTime.Low into
        // year*100+month, so month 3 of a year Y gives Y*100+3.
        return new IndexDefinition { Maps =
        { "from patient in docs.Cat1RootRefs\n" +
          "                            select new {\n" +
          "    \t                        YearMonth = Enumerable.Select( Enumerable.Concat(patient.ResultActivities, Enumerable.Concat(patient.Activities, Enumerable.Concat(patient.Medications, Enumerable.Concat(patient.Encounters, Enumerable.Concat(patient.Diagnosis, patient.AssessmentPerformed))))), x => x.EffectiveTime.Low.Year * 100 + x.EffectiveTime.Low.Month),\r\n" +
          "    \t                        ProviderNPI = Enumerable.Select(patient.Providers, p => p.NPI)\n" +
          "                            }"
        }};
    }

    //the projection
    public class Result
    {
        /// <summary>
        /// One entry per document field, although the map emits lists; each list element is indexed
        /// as a separate value.
        /// </summary>
        public int YearMonth { get; set; }
        public string ProviderNPI { get; set; }
    }
}
