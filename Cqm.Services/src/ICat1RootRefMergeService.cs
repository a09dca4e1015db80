/*
 * Declares the merging of an older and a newer Cat1RootRef into one result.
 */
using Cqm.Models.Qrda;

namespace Cqm.Services;

public interface ICat1RootRefMergeService
{
    Cat1RootRef Merge(Cat1RootRef oldQrda, Cat1RootRef newQrda);
}
