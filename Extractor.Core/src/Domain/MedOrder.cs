/*
 * Medication order whose identity and dates come from private fields, with drug details set
 * through properties. Its interval starts at the release date. Dose holds a JSON array of strings
 * that drives both ScheduleFrequency and Dosage. IsValid requires a release date and at least one
 * of RxNorm or Rxcui.
 */
using Extractor.Core.Models;
using FluentDateTime;
using Newtonsoft.Json;

namespace Extractor.Core.Domain;

public class MedOrder : Entity<string>, IHealthEvent
{
    public MedOrder()
    {
        RowId = string.Empty;
        RxNorm = string.Empty;
        Rxcui = string.Empty;
    }

    private DateTime START_DATE;
    private DateTime? STOP_DATE;
    private DateTime Release_Datetime;
    private long DrugId;
    private string RowId;

    /// <summary>
    /// Entity equality and hashing read the virtual Id, so they compare RowId.
    /// </summary>
    public override string Id => RowId;

    public DateTime StartDate => START_DATE;


    public DateTime? StopDate => STOP_DATE;

    public DateTime ReleaseDate => Release_Datetime;
    public bool IsDischargeMedication { get; set; }

    //Properties to extract from relations
    public string RxNorm { get; set; }
    public string Rxcui { get; set; }
    public string Quantity { get; set; }
    public string Refills { get; set; }
    public string Supply { get; set; }
    public string Frequency { get; set; }
    public string RouteSNOMED { get; set; }

    public string ScheduleFrequency
    {
        get
        {
            if (DoseList.Count > 1)
                return TimeRange.MinutesOfTheDay.ToString();
            return Frequency;
        }
    }

    /// <summary>
    /// Null or empty Dose gives an empty list. Otherwise the JSON is parsed again on each access,
    /// and invalid JSON throws from JsonConvert.
    /// </summary>
    public List<string> DoseList =>
        string.IsNullOrEmpty(Dose) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(Dose);

    public string Dose { get; set; }

    public string Dosage
    {
        get
        {
            // Only multi-entry doses are summed; with zero or one entry the result is empty.
            if (DoseList.Count > 1)
            {
                var doseDecimal = 0.0;
                foreach (var dose in DoseList)
                {
                    var doseComponents = dose.Split('&');
                    var doseValue = string.Empty;
                    // Each entry is split on '&', and entries with fewer than five parts are
                    // skipped entirely.
                    if (doseComponents.Length >= 5)
                    {
                        if (string.IsNullOrEmpty(doseComponents[0]) && string.IsNullOrEmpty(doseComponents[2]) &&
                            string.IsNullOrEmpty(doseComponents[2]))
                        {
                            // When the first and third parts are empty, the value is the first
                            // space-separated word of the fifth part; otherwise the third part is
                            // used.
                            var doseTypeComponents = doseComponents[4].Split(' ');
                            if (doseTypeComponents.Length > 0)
                                doseValue = doseTypeComponents[0];
                        }
                        else
                        {
                            doseValue = doseComponents[2];
                        }

                        if (double.TryParse(doseValue, out var doubleValue))
                        {
                            doseDecimal = doseDecimal + doubleValue;
                        }
                        else
                        {
                            if (DoseList.Count == 1)
                                return doseValue;
                            // A non-numeric value still adds 1 to the total, so entries "&&2&&"
                            // and "&&x&&" sum to 3.
                            doseDecimal = doseDecimal + 1;
                        }
                    }
                }

                return doseDecimal.ToString();
            }

            return string.Empty;
        }
    }


    public DateTime Low => ReleaseDate;


    public DateTime? High
    {
        get
        {
            DateTime highDtTm;
            if (!StopDate.HasValue)
                highDtTm = !IsDischargeMedication ? Low : Low.EndOfDay();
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
        return $"Id: {Id}, StartDate: {StartDate}, StopDate: {StopDate}, ReleaseDate: {ReleaseDate}";
    }

    public override bool IsValid()
    {
        return ReleaseDate != DateTime.MinValue && (!string.IsNullOrEmpty(RxNorm) || !string.IsNullOrEmpty(Rxcui));
    }
}
