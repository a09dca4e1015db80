namespace Extractor.Core.Services;

/// <summary>
/// Maps a lab unit as RPMS records it to the unit written into records; a unit the lab unit table
/// does not know is kept as it is.
/// </summary>
public class UnitMapper : IUnitMapper
{
    private readonly ILabUnitService labUnitService;

    public UnitMapper(ILabUnitService labUnitService)
    {
        this.labUnitService = labUnitService;
    }

    public string Map(string unit)
    {
        return labUnitService.GetLabUnit(unit) ?? unit;
    }
}
