/*
 * Retrieves a patient's visits for one tenant within a start and end date range.
 */
using System;
using System.Collections.Generic;
using Extractor.Core.Domain;
using Extractor.Core.Models;


namespace Extractor.Core.Repositories;

public interface IVisitRepository
{
    IEnumerable<Visit> GetVisitsByPatientandDateRange(Tenant tenent, string patient, DateTime startDate, DateTime endDate);
}
