/*
 * An allergy or intolerance activity that adds nothing to ActivityRef. It is stored in
 * Cat1RootRef.AllergyIntoleranceActivities.
 */
namespace Cqm.Models.Qrda
{
    public class AllergyIntoleranceRef: ActivityRef
    {
    }
}
