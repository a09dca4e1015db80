/*
 * A value set with its member codes and the measures that use it; both lists start empty.
 */
using System.Collections.Generic;
using System.Text;

namespace Cqm.Models.Vsac
{
    public class ValueSetRootRef
    {
        public ValueSetRootRef()
        {
            Codes = new List<CodeRef>();
            Measures = new List<MeasureQdmRef>();
        }
        public string Id { get; set; }
        public string Name { set; get; }
        public List<CodeRef> Codes { get; set; }
        public List<MeasureQdmRef> Measures { get; set; }

        /// <summary>
        /// Prints a header "Id * Name", one tab-indented line per code, a blank line, then one
        /// tab-indented line per measure name. With no codes and no measures, only the header and
        /// two line breaks remain.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(Id + " * "+Name);
            sb.AppendLine();
            foreach (var code in Codes)
            {
                sb.AppendLine("\t"+code.Code);
            }
            sb.AppendLine();
            foreach (var m in Measures)
            {
                sb.AppendLine("\t"+m.Measure);
            }
            return sb.ToString();
        }
    }
}
