/*
 * Describes one measure for lookup and reporting: its ids, reportability, target, subject,
 * population, domain and HQMF definition. It also holds two string lists, which stay null until
 * assigned.
 */
using System.Collections.Generic;
using Cqm.Models.Core;

namespace Cqm.Models.Onc
{
    public class MeasureRootRef
    {
        public string Id { get; set; }
        public string MeasureId { get; set; }
        public bool Reportable { get; set; }
        public MeasureTarget Target { get; set; }
        public MeasureSubject Subject { get; set; }
        public MeasurePopulation Population { get; set; }
        public NqsDomain Domain { get; set; }
        public HqmfRef Hqmf { get; set; }
        public List<string> Qrda3Exclusions { get; set; }
        public List<string> MvpPrograms { get; set; }
    }

}
