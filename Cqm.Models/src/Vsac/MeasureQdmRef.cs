/*
 * Links one measure to a category and a value set; CodeRootRef and ValueSetRootRef each hold lists
 * of these.
 */
namespace Cqm.Models.Vsac
{
    public class MeasureQdmRef
    {
        public string Measure { set; get; }
        public string QdmCategory { set; get; }
        public string ValueSet { set; get; }

        public string ValueSetName { get; set; }
    }
}
