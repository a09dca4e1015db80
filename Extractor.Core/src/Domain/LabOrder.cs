/*
 * Lab order whose state lives in private fields exposed through read-only properties. Its interval
 * starts at the release date and ends at the stop date, or at the release date itself when there
 * is no stop date.
 */
using FluentDateTime;

namespace Extractor.Core.Domain;

public class LabOrder : Entity<string>, IHealthEvent
{
    public LabOrder()
    {
        RowId = string.Empty;
        LOINC_CODE = string.Empty;
    }

    private DateTime START_DATE;
    private DateTime? STOP_DATE;
    private DateTime Release_Datetime;
    private string LOINC_CODE;
    private long LabTestId;
    private string RowId;

    /// <summary>
    /// Entity equality and hashing read the virtual Id, so they compare RowId.
    /// </summary>
    public override string Id => RowId;

    public string LoincCode => LOINC_CODE;


    public DateTime StartDate => START_DATE;


    public DateTime? StopDate => STOP_DATE;

    public DateTime ReleaseDate => Release_Datetime;

    public DateTime Low => ReleaseDate;

    public DateTime? High
    {
        get
        {
            DateTime highDtTm;
            if (!StopDate.HasValue)
                highDtTm = Low;
            else
                highDtTm = StopDate.Value.Equals(StopDate.Value.BeginningOfDay())
                    ? StopDate.Value.EndOfDay()
                    : StopDate.Value;

            return highDtTm;
        }
    }

    public string FileNumber => "100";

    public override string ToString()
    {
        return $"Id: {Id}, LoincCode: {LoincCode},StartDate: {StartDate}, StopDate: {StopDate}, ReleaseDate: {ReleaseDate}";
    }
}
