/*
 * An encounter activity with its participants and ranked diagnoses. It exposes the location and
 * the principal diagnosis as values computed from those lists on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Models.Qrda
{
    public class EncounterRef : ActivityRef
    {
        /// <summary>
        /// Both lists start empty, so Location and PrincipalDiagnosis return null rather than throw
        /// on a new instance.
        /// </summary>
        public EncounterRef()
        {
            Participants = new List<ParticipantRef>();
            Diagnosis = new List<EncounterDiagnosisRef>();
        }
        public CodeSetRef DischargeCode { get; set; }
        public ReasonRef ReasonCode { get; set; }
        public ParticipantRef Location
        {
            get
            {
                if (Participants == null)
                {
                    return null;
                }
                // The first participant whose Type is exactly "LOC" is returned and later ones are
                // ignored; if there is none, the result is null.
                return Participants.FirstOrDefault(p => p.Type == "LOC");
            }

        }
        public List<ParticipantRef> Participants { get; set; }
        public EncounterDiagnosisRef PrincipalDiagnosis {
            get
            {
                // Has no null check, unlike Location, so setting Diagnosis to null makes this
                // property and ToString throw. With two rank-1 entries, the first in list order is
                // returned.
                return Diagnosis.FirstOrDefault(d => d.Rank == 1);
            }
       }
        public List<EncounterDiagnosisRef> Diagnosis { get; set; }

        public CodeSetRef Modifier { get; set; }
        public CodeSetRef EncounterClass { get; set; }

        public override string ToString()
        {
            return $"{base.ToString()}, Discharge:{DischargeCode}, PrincipalDiagnosis:{PrincipalDiagnosis}, Location:{Location}";
        }

        public static EncounterRef Create()
        {
            return new EncounterRef();
        }
    }
}
