/*
 * A participant activity with a Type string; EncounterRef.Location picks the first one whose Type
 * is "LOC".
 */
namespace Cqm.Models.Qrda
{
    public class ParticipantRef: ActivityRef
    {
        public string Type { get; set; }

        public override string ToString()
        {
            return base.ToString()+", Type:"+Type;
        }
    }
}
