/*
 * A code with its code system, system name and display name.
 */
namespace Cqm.Models.Vsac
{
    public class CodeRef
    {
        public string Code { set; get; }
        public string CodeSystem { set; get; }
        public string CodeSystemName { set; get; }

        public string Name { get; set; }
    }
}
