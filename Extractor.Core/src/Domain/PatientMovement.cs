/*
 * Movement within an admission, keyed by an int Id. Its type number marks ward or specialty
 * transfers, and its interval runs from its own time to the next interward transfer in the same
 * admission.
 */
using FluentDateTime;

namespace Extractor.Core.Domain;

public class PatientMovement : Entity<int>, IHealthEvent
{
    public const int InterwardTransfer = 4;
    public const int SpecialtyTransfer = 20;
    public const string DischargeUBCode = "DISCHARGE";

    public PatientMovement()
    {
        Admission = new PatientAdmission();
        AdmissionId = string.Empty;
    }

    public PatientAdmission Admission { get; set; }
    public string AdmissionId { get; set; }
    public string TransactionName { get; set; }
    public int DischargeCode { get; set; }
    public DateTime Datetime { get; set; }
    public int MovementType { get; set; }
    public long Specialty { get; set; }


    public bool IsWardTransfer => MovementType == InterwardTransfer;
    public bool IsSpecialtyTransfer => MovementType == SpecialtyTransfer;
    public bool IsDaySurgery => MovementType == SpecialtyTransfer && Admission.IsDaySurgery;

    /// <summary>
    /// The comparison ignores case through ToUpper, and a null TransactionName gives false.
    /// </summary>
    public bool IsDischarge => TransactionName?.ToUpper() == DischargeUBCode;
    /// <summary>
    /// Supplies the string Id that IHealthEvent requires by formatting the int key.
    /// </summary>
    string IHealthEvent.Id => Id.ToString();
    public DateTime Low => Datetime;

    public bool IsICU { get; set; }

    public DateTime? High =>
        Admission.Movements.FirstOrDefault(x => x.MovementType == InterwardTransfer && x.Id > Id)?.Datetime ??
        Admission.High ?? Low;

    public string HSLOC { get; set; }

    public string FileNumber => "405";
}
