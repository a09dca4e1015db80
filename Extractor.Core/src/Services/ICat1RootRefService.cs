/*
 * Asynchronously loads a Cat1RootRef by an id and a tid.
 */
using System.Threading.Tasks;
using Cqm.Models.Qrda;


namespace Extractor.Core.Services;

public interface ICat1RootRefService
{
    ValueTask<Cat1RootRef> GetCat1RootRefAsync(string id, string tid);
}
