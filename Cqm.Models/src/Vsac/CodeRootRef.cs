/*
 * A code with the measures that use it, from which its distinct value sets and categories are
 * derived.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Models.Vsac
{
    public class CodeRootRef
    {
        public CodeRootRef()
        {
            Measures = new List<MeasureQdmRef>();
        }

        public string Id { get; set; }
        public string Code { set; get; }
        public string CodeSystem { set; get; }
        public string CodeSystemName { set; get; }
        public string Name { set; get; }

        /// <summary>
        /// Computed on each read as a deferred Distinct over Measures. For example, two measures
        /// naming value set "A" and one naming "B" give just "A" and "B".
        /// </summary>
        public IEnumerable<string> ValueSets
        {
            get
            {
                return Measures.Select(m => m.ValueSet).Distinct();
            }
        }

        /// <summary>
        /// Derived the same way for categories; if Measures is set to null, both this property and
        /// ValueSets throw.
        /// </summary>
        public IEnumerable<string> QdmCategories => Measures.Select(m => m.QdmCategory).Distinct();

        public List<MeasureQdmRef> Measures { get; set; }

        public override string ToString()
        {
            return Code + " " + CodeSystem;
        }

    }
}
