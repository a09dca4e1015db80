/*
 * Turns the period child of a periodic effectiveTime into a MedicationPeriod with a numeric value
 * and its unit, returning null when the period has no value.
 */
using Cqm.Models.Qrda;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
	public class PeriodParser
	{
		private readonly XNamespace ns = "urn:hl7-org:v3";
		public MedicationPeriod Parse (XElement element)
		{
			var period = element.Element(ns + "period");
			var periodValue = period?.Attribute("value")?.Value;

			if (periodValue == null)
			{
				return null;
			}

			return new MedicationPeriod
			{
				Period = periodValue == null ? 0 : double.Parse(periodValue),
				Unit = period?.Attribute("unit")?.Value
			};
		}
	}
}
