/*
 * A diagnosis listed on an encounter; a Rank of 1 makes it the encounter's PrincipalDiagnosis.
 */
namespace Cqm.Models.Qrda
{
    public class EncounterDiagnosisRef : ActivityRef
    {
        public int Rank { get; set; }

        public string PresentOnAdmission { get; set; }
    }
}
