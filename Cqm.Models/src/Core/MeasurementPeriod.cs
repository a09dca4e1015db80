/*
 * Gives a measurement period its own type with exactly EventRef's members.
 */
using Cqm.Models.Qrda;

namespace Cqm.Models.Core
{
    public class MeasurementPeriod :  EventRef
    {
    }
}
