/*
 * A numeric period paired with its unit text, held in MedicationRef.Period.
 */
namespace Cqm.Models.Qrda
{
    public class MedicationPeriod
    {
        public double Period { set; get; }
        public string Unit { get; set; }
    }

}
