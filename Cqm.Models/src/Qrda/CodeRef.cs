/*
 * A code and code system pair that prints as "Code : CodeSystem".
 */
using Cqm.Models.Vsac;

namespace Cqm.Models.Qrda
{
    public class CodeRef
    {
        public string Code { set; get; }
        public string CodeSystem { set; get; }

        public override string ToString()
        {
            // A null part prints as empty, so Code "X1" with a null system gives "X1 : ".
            return Code + " : " + CodeSystem;
        }
    }
}
