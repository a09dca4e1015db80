/*
 * Marks an entity that holds a settable reference to its Patient.
 */
namespace Extractor.Core.Domain
{
    public interface IPatientEntity
    {
        Patient Patient { get; set; }
    }
}
