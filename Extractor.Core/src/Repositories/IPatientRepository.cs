/*
 * Tenant-scoped patient access: it loads one patient for a start–end window and lists patients by
 * visit date as pairs of a number and a string.
 */
using Extractor.Core.Domain;
using Extractor.Core.Models;

using Cqm.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Extractor.Core.Repositories;

public interface IPatientRepository
{
    Task<Patient> GetPatientById(Tenant tenant, string id, DateTime start, DateTime end);

    Task<IEnumerable<(long, string)>> GetPatientListByVisitDate(Tenant tenant, DateTime startDate, DateTime endDate);
}
