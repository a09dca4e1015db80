/*
 * Pairs a value set's id and name with a result value set's id and name, all four unset by
 * default.
 */
namespace Cqm.Models.Vsac
{
    public class ResultValueSetRootRef
    {
        public string VsId { set; get; }
        public string VsName { set; get; }
        public string ResultVsId { set; get; }
        public string ResultVsName { set; get; }
    }
}
