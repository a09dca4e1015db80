/*
 * Serves reference code sets and measure definitions from a read-only SQLite file chosen by the
 * current tenant's reporting program, and keeps settings and tenant configuration in writable
 * SQLite files under the content root's data folder. Reference rows hold a JSON document in a Data
 * column that is deserialized on read, and measures are read once per service instance and cached.
 * The settings and tenant services create their tables on construction if absent. They then guard
 * each write with a per-instance semaphore and an explicit transaction, using INSERT ... ON
 * CONFLICT(Id) upserts so saving the same Id twice updates the row.
 */
using Cqm.Models;
using Cqm.Models.Onc;
using Cqm.Models.Vsac;
using Cqm.Services;
using Dapper;
using Extractor.Core.Models;
using Extractor.Core.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Extractor.Infrastructure.Services
{
    /// <summary>
    /// Looks up code definitions in CodeRootRefs, whose rows are keyed by an Id of the form
    /// code_codeSystem.
    /// </summary>
    public class SQLiteDBCodeSetService : ICodeSetService
    {
        private readonly IHostEnvironment env;
        private readonly ITenantService _tenantService;
        private string ReferenceDBReadOnly;
        private readonly ITenantProvider _tenantProvider;
        /// <summary>
        /// Resolves the tenant once at construction: UDSPlus tenants read reference-uds.sqlite and
        /// every other program reads reference.sqlite. The choice stays fixed for the lifetime of
        /// the instance.
        /// </summary>
        public SQLiteDBCodeSetService(IHostEnvironment env, ITenantService tenantService, ITenantProvider tenantProvider)
        {
            this.env = env;
            _tenantProvider = tenantProvider;
            _tenantService = tenantService;
            string _tenantId = _tenantProvider.GetTenant();
            if (_tenantService.GetTenant(_tenantId).Server.ReportingProgram == ReportingProgram.UDSPlus)
                ReferenceDBReadOnly = $"Data Source={env.ContentRootPath}/data/reference-uds.sqlite;Mode=ReadOnly;Cache=Shared";
            else
                ReferenceDBReadOnly = $"Data Source={env.ContentRootPath}/data/reference.sqlite;Mode=ReadOnly;Cache=Shared";
        }

        /// <summary>
        /// Returns the first matching definition among the given code systems, or null when code is
        /// null or empty, no row matches, or every returned Data value is empty. For code "123" and
        /// systems ["A","B"] the query asks for Ids "123_A" and "123_B". The query has no ORDER BY,
        /// so when both match, which one is returned follows row order.
        /// </summary>
        public CodeRootRef GetCodeSetByCode(string code, params string[] codeSystems)
        {
            // An empty codeSystems array throws before any query runs.
            if (codeSystems.Length == 0) { throw new ArgumentNullException("codeSystems cannot be null"); }
            if (!string.IsNullOrEmpty(code))
            {
                List<string> codeAndCodeSystems = new();
                foreach (var codeSystem in codeSystems)
                    codeAndCodeSystems.Add($"{code}_{codeSystem}");
                using (var conn = new SqliteConnection(ReferenceDBReadOnly))
                {
                    // Dapper expands the array into one parameter per Id for the IN list, and it
                    // opens and closes the connection itself, so no explicit Open is needed.
                    var data = conn.Query<string>("SELECT Data FROM CodeRootRefs WHERE Id IN @ids;", new { ids = codeAndCodeSystems.ToArray() });
                    conn.Close();
                    if (data.Any())
                    {
                        List<CodeRootRef> codeRootRefs = new();
                        foreach (var d in data)
                            if (!string.IsNullOrEmpty(d))
                                codeRootRefs.Add(JsonSerializer.Deserialize<CodeRootRef>(d));

                        if (codeRootRefs.Count > 0)
                            return codeRootRefs.FirstOrDefault(x => codeSystems.Contains(x.CodeSystem));
                    }
                }
            }
            return null!;
        }
        /// <summary>
        /// Batch form of the lookup that builds every code/system pair, so 2 codes and 3 systems
        /// give 6 Ids in one query. It returns all matches whose CodeSystem was requested, and
        /// codes with no row are simply absent. An empty codes sequence returns an empty list
        /// without touching the database.
        /// </summary>
        public IEnumerable<CodeRootRef> GetCodeSetByCode(IEnumerable<string> codes, params string[] codeSystems)
        {
            if (codeSystems.Length == 0) { throw new ArgumentNullException("codeSystems cannot be null"); }
            if (codes.Any())
            {
                List<string> codeAndCodeSystems = new();
                foreach (var code in codes)
                    foreach (var codeSystem in codeSystems)
                        codeAndCodeSystems.Add($"{code}_{codeSystem}");

                using (var conn = new SqliteConnection(ReferenceDBReadOnly))
                {
                    var data = conn.Query<string>("SELECT Data FROM CodeRootRefs WHERE Id IN @ids;", new { ids = codeAndCodeSystems.ToArray() });
                    conn.Close();
                    if (data.Any())
                    {
                        List<CodeRootRef> codeRootRefs = new();
                        foreach (var d in data)
                            if (!string.IsNullOrEmpty(d))
                                codeRootRefs.Add(JsonSerializer.Deserialize<CodeRootRef>(d));

                        if (codeRootRefs.Count > 0)
                            return codeRootRefs.Where(x => codeSystems.Contains(x.CodeSystem)).ToList();
                    }
                }
            }
            return new List<CodeRootRef>();
        }
    }
    /// <summary>
    /// Serves measure definitions from the tenant's reference database, loading the whole
    /// MeasureRootRefs table once per instance.
    /// </summary>
    public class SQLiteDBMeasureService : IMeasureService
    {
        private readonly IHostEnvironment env;
        /// <summary>
        /// Lazy in its default thread-safe mode runs LoadMeasures at most once, even when first
        /// read from several threads. Every later call gets the same list object, so a caller that
        /// mutates it affects all later callers.
        /// </summary>
        private readonly Lazy<List<MeasureRootRef>> measures;
        private readonly ITenantService _tenantService;
        private string ReferenceDBReadOnly;
        private readonly ITenantProvider _tenantProvider;
        public SQLiteDBMeasureService(IHostEnvironment env, ITenantService tenantService, ITenantProvider tenantProvider)
        {
            this.env = env;
            _tenantProvider = tenantProvider;
            _tenantService = tenantService;
            string _tenantId = _tenantProvider.GetTenant();
            if (_tenantService.GetTenant(_tenantId).Server.ReportingProgram == ReportingProgram.UDSPlus)
                ReferenceDBReadOnly = $"Data Source={env.ContentRootPath}/data/reference-uds.sqlite;Mode=ReadOnly;Cache=Shared";
            else
                ReferenceDBReadOnly = $"Data Source={env.ContentRootPath}/data/reference.sqlite;Mode=ReadOnly;Cache=Shared";

            measures = new Lazy<List<MeasureRootRef>>(LoadMeasures);
        }
        /// <summary>
        /// Uses First, so an id with no matching measure throws InvalidOperationException rather
        /// than returning null.
        /// </summary>
        public MeasureRootRef GetMeasureById(string measureId) => measures.Value.First(x => x.MeasureId == measureId);

        /// <summary>
        /// The performance year is not used; the lookup is the same as GetMeasureById.
        /// </summary>
        public MeasureRootRef GetMeasureByIdByPerformanceYear(string measureId, MeasurePerformanceYear performanceYear) => GetMeasureById(measureId);

        public List<MeasureRootRef>? GetMeasures()
        {
            return measures.Value;
        }
        /// <summary>
        /// Returns the full cached list whatever performanceYear is passed.
        /// </summary>
        public List<MeasureRootRef>? GetMeasuresByPerformanceYear(MeasurePerformanceYear performanceYear)
        {
            return measures.Value;
        }

        /// <summary>
        /// Builds a new list on each call by filtering the cached measures on Target.
        /// </summary>
        public List<MeasureRootRef> GetMeasuresByTarget(MeasureTarget measureTarget) => GetMeasures().Where(x => x.Target == measureTarget).ToList();

        /// <summary>
        /// Returns null when the table has no rows or every Data value is empty. Otherwise it
        /// returns one MeasureRootRef per non-empty JSON document, in the order SQLite yields them.
        /// </summary>
        private List<MeasureRootRef>? LoadMeasures()
        {
            using (var conn = new SqliteConnection(ReferenceDBReadOnly))
            {
                var data = conn.Query<string>("SELECT Data FROM MeasureRootRefs");
                conn.Close();
                if (data.Any())
                {
                    List<MeasureRootRef> measureRootRefs = new();
                    foreach (var d in data)
                        if (!string.IsNullOrEmpty(d))
                            measureRootRefs.Add(JsonSerializer.Deserialize<MeasureRootRef>(d));

                    if (measureRootRefs.Count > 0)
                        return measureRootRefs;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Stores the single extraction schedule as one row with Id "settings" in settings.sqlite.
    /// </summary>
    public class SqliteSettingsService : ISettingsService
    {
        static readonly string Id = "settings";
        private readonly string settingsDB;
        /// <summary>
        /// A count of 1 lets one operation at a time on this instance touch the database; it does
        /// not coordinate with other instances or processes.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        public SqliteSettingsService(IWebHostEnvironment env)
        {
            settingsDB = $"Data Source={env.ContentRootPath}/data/settings.sqlite;Cache=Shared";
            // Runs at construction so the Settings table exists before any get or update.
            EnsureSettingDBSetup();
        }
        private void EnsureSettingDBSetup()
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(settingsDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Checks sqlite_master for the table, so running setup against an existing
                        // file creates nothing.
                        var data = conn.Query<string>("SELECT name FROM sqlite_master WHERE type='table' AND name in ('Settings');");

                        if (!data.Contains("Settings")) //Create Settings table if it doesn't exist
                            conn.Execute(@"CREATE TABLE 'Settings' (
                                        'Id'    TEXT UNIQUE,
                                        'ExtractionSchedule'  BLOB,
                                        PRIMARY KEY('Id')
                                    )");

                        transaction.Commit();
                        conn.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Returns the default schedule, with a zero Start and Duration 23, until
        /// UpdateExtractionSchedule has stored a row.
        /// </summary>
        public TimeRange GetExtractionSchedule()
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(settingsDB))
                {
                    // Id is the static field "settings", and the primary key allows at most one
                    // row to match.
                    var configuration = conn.QuerySingleOrDefault<Settings>("SELECT * FROM Settings WHERE Id = @Id;", new { Id });
                    conn.Close();
                    return configuration == null ? DefaultExtractionSchedule() : configuration.ExtractionSchedule;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Upserts the single row: the first call inserts it, and later calls replace only
        /// ExtractionSchedule.
        /// </summary>
        public void UpdateExtractionSchedule(TimeRange timeRange)
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(settingsDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        conn.Execute(@"INSERT INTO Settings(Id, ExtractionSchedule)
                                            VALUES(@Id, @timeRange)
                                            ON CONFLICT(Id) DO UPDATE SET
                                            ExtractionSchedule = excluded.ExtractionSchedule;", new { Id, timeRange });
                        transaction.Commit();
                        conn.Close();
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        private TimeRange DefaultExtractionSchedule() { return new TimeRange() { Start = new TimeSpan(), Duration = 23 }; }
    }

    /// <summary>
    /// Persists tenants and their providers in config.sqlite. Writes go through the semaphore and a
    /// transaction, while reads open separate read-only connections without taking the semaphore.
    /// </summary>
    public class SqliteTenantService : ITenantService
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private readonly string path;
        /// <summary>
        /// ReadWriteCreate creates the file if it is missing, which setup needs. Reads use the
        /// ReadOnly string below, so they cannot change the file.
        /// </summary>
        private string ConfigDB { get { return $"Data Source={path};Mode=ReadWriteCreate;Cache=Shared"; } }

        private string configDBReadOnly { get { return $"Data Source={path};Mode=ReadOnly;Cache=Shared;"; } }
        public SqliteTenantService(IHostEnvironment env)
        {
            path = env.ContentRootPath + "/data/config.sqlite";
            // Setup runs before any other call can use the instance, so the three tables exist for
            // the read methods.
            EnsureConfigDBSetup();
        }


        private void EnsureConfigDBSetup()
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(ConfigDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Only missing tables are created, so an existing file keeps its data. All
                        // creation runs in one transaction and commits together.
                        var data = conn.Query<string>("SELECT name FROM sqlite_master WHERE type='table' AND name in ('Tenant', 'Provider', 'Settings');");

                        if (!data.Contains("Provider")) //Create Provider table if it doesn't exist
                        {
                            conn.Execute(@"CREATE TABLE 'Provider' (
                                        'Id'    TEXT UNIQUE,
                                        'Name'  TEXT,
                                        'Npi'   TEXT,
                                        'TenantId'  TEXT,
                                        PRIMARY KEY('Id')
                                    )");

                            conn.Execute(@"CREATE UNIQUE INDEX 'PK_Provider' ON Provider ('Id')");

                            // The index on TenantId serves the per-tenant count, list and delete
                            // filters.
                            conn.Execute(@"CREATE INDEX 'FK_Tenant' ON Provider ('TenantId')");

                        }
                        if (!data.Contains("Tenant")) //create Tenant table if it doesn't exist
                        {
                            conn.Execute(@"CREATE TABLE 'Tenant' (
                                    'Id'    TEXT UNIQUE,
                                    'Name'  TEXT,
                                    'DefaultRaceCode'   TEXT,
                                    'DefaultEthinicityCode' TEXT,
                                    'TimeZone'  TEXT,                                    
                                    'UploadApiKey'  TEXT,
                                    'ClientSiteId'  TEXT,
                                    'QrdaDocsNetworkPath'   TEXT,
                                    'Server'    BLOB,
                                    'Institution'   BLOB
                                )");

                            // Tenant has no PRIMARY KEY clause. The UNIQUE constraint on Id,
                            // backed by this index, is the conflict target that UpdateTenant's ON
                            // CONFLICT(Id) depends on.
                            conn.Execute(@"CREATE UNIQUE INDEX 'PK_Tenant' ON Tenant ('Id')");
                        }
                        // Creates the same Settings table layout the settings service uses, here
                        // inside config.sqlite.
                        if (!data.Contains("Settings")) //Create Settings table if it doesn't exist
                            conn.Execute(@"CREATE TABLE 'Settings' (
                                        'Id'    TEXT UNIQUE,
                                        'ExtractionSchedule'  BLOB,
                                        PRIMARY KEY('Id')
                                    )");

                        transaction.Commit();
                        conn.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Upserts by provider Id: a new Id inserts, and an existing Id overwrites Name, Npi and
        /// TenantId, so a provider can move between tenants. Returns true when a row was inserted
        /// or updated.
        /// </summary>
        public bool AddTenantProvider(TenantProvider provider)
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(ConfigDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        int count = conn.Execute(@"INSERT INTO Provider(Id, Name, Npi, TenantId)
                                            VALUES(@Id, @Name, @Npi, @TenantId)
                                            ON CONFLICT(Id) DO UPDATE SET
                                            Name = excluded.Name, Npi = excluded.Npi, TenantId = excluded.TenantId;", provider);
                        transaction.Commit();
                        conn.Close();
                        return count > 0;
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Removes only the Tenant row with that Id; an unknown id deletes nothing.
        /// </summary>
        public void DeleteTenant(string id)
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(ConfigDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        conn.Execute(@"DELETE FROM Tenant WHERE Id = @TenantId", new { TenantId = id });
                        transaction.Commit();
                        conn.Close();
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        public bool DeleteTenantProvider(TenantProvider provider)
        {
            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(ConfigDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Requires both Id and TenantId to match, so a provider id registered
                        // under a different tenant is left alone and the method returns false.
                        int count = conn.Execute(@"DELETE FROM Provider WHERE Id =@Id AND TenantId = @TenantId", provider);
                        transaction.Commit();
                        conn.Close();
                        return count > 0;
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        public Tenant? GetTenant(string id)
        {
            using (SqliteConnection conn = new(configDBReadOnly))
            {
                // QuerySingle throws when the id matches no row, so an unknown tenant surfaces as
                // an exception rather than null.
                var tenant = conn.QuerySingle<Tenant>("SELECT * FROM Tenant WHERE Id = @id;", new { id });
                conn.Close();
                return tenant;
            }
        }

        public int GetTenantProviderCount(string tenantId)
        {
            using (SqliteConnection conn = new(configDBReadOnly))
            {
                int total = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM Provider Where TenantId = @tenantId;", new { tenantId });
                conn.Close();
                return total;
            }
        }

        /// <summary>
        /// total is the full count for the tenant, while the page is cut in memory after loading
        /// all rows; skip 20 with take 10 yields rows 21 to 30. Dapper's buffered Query has already
        /// read the rows, so the sequence stays usable after the connection closes.
        /// </summary>
        public IEnumerable<TenantProvider> GetTenantProviders(string tenantId, int skip, int take, out int total)
        {
            using (SqliteConnection conn = new(configDBReadOnly))
            {
                total = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM Provider Where TenantId = @tenantId", new { tenantId });
                var data = conn.Query<TenantProvider>("SELECT  * FROM Provider p Where p.TenantId = @tenantId;", new { tenantId });

                data = data.Skip(skip).Take(take);
                conn.Close();
                return data;
            }
        }

        public IEnumerable<Tenant> GetTenants()
        {
            using (SqliteConnection conn = new(configDBReadOnly))
            {
                var tenants = conn.Query<Tenant>("SELECT * FROM Tenant;");
                conn.Close();
                return tenants;
            }
        }

        /// <summary>
        /// Returns false with error "INVALID_SERVER" when another tenant already points at the same
        /// server. Otherwise it upserts every column by Id and returns true when a row was written.
        /// </summary>
        public bool UpdateTenant(Tenant tenant, out string error)
        {
            error = string.Empty;

            var tenants = GetTenants();
            if (!ValidateServer(tenant, tenants))
            {
                error = "INVALID_SERVER";
                return false;
            }

            semaphore.Wait();
            try
            {
                using (SqliteConnection conn = new(ConfigDB))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        int count = conn.Execute(@"INSERT INTO Tenant(Id, Name, DefaultRaceCode, DefaultEthinicityCode, TimeZone,  UploadApiKey, ClientSiteId, QrdaDocsNetworkPath,Server,Institution)
                                VALUES(@Id, @Name, @DefaultRaceCode, @DefaultEthinicityCode, @TimeZone, @UploadApiKey, @ClientSiteId, @QrdaDocsNetworkPath, @Server, @Institution)
                                ON CONFLICT(Id) DO UPDATE SET
                                Name = excluded.Name, DefaultRaceCode = excluded.DefaultRaceCode, DefaultEthinicityCode = excluded.DefaultEthinicityCode, TimeZone = excluded.TimeZone, 
                                UploadApiKey = excluded.UploadApiKey, ClientSiteId = excluded.ClientSiteId, QrdaDocsNetworkPath = excluded.QrdaDocsNetworkPath, Server = excluded.Server, Institution = excluded.Institution;", tenant);
                        transaction.Commit();
                        conn.Close();
                        return count > 0;
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// True when no other tenant shares all four of IP address, port, namespace and reporting
        /// program. Two tenants on the same IP, port and namespace are still allowed if their
        /// reporting programs differ. The tenant's own stored row is ignored through the Id check.
        /// </summary>
        private bool ValidateServer(Tenant tenant, IEnumerable<Tenant> collection) => !collection.Any(x => x.Server.IpAddress == tenant.Server.IpAddress
                                               && x.Server.Port == tenant.Server.Port
                                               && x.Server.NameSpace == tenant.Server.NameSpace
                                               && x.Id != tenant.Id //exlude the tenant being updated
                                               && x.Server.ReportingProgram == tenant.Server.ReportingProgram);
    }
}
