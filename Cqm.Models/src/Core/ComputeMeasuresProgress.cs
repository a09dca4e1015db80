/*
 * Holds total and processed counts of patients and measures while measures are being computed.
 */
using Cqm.Models.Qrda;

namespace Cqm.Models.Core
{
    public class ComputeMeasuresProgress
    {
        public int TotalPatients { get; set; }
        public int TotalMeasures { get; set; }
        public int ProcessedPatients { get; set; }
        public int ProcessedMeasures { get; set; }

    }
}
