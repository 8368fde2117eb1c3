/*
 * Opens the audiometer-calibration database as an EF6 context over a SQLite file, with one DbSet
 * per table. AudCalDbConfiguration, bound through the DbConfigurationType attribute, registers
 * System.Data.SQLite as both the ADO.NET factory and EF's provider services, and installs
 * AudCalSchemaInitializer. When EF first initialises the database, the initializer reads EF's
 * store model. For each entity set it then issues a CREATE TABLE IF NOT EXISTS with the columns,
 * primary key and foreign keys. A table already present is left exactly as it is, columns
 * included.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Linq;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// The audiometer-calibration database: EF6 code first over SQLite (System.Data.SQLite.EF6). Table
    /// names follow EF's pluralizing convention unless an entity names its own.
    /// </summary>
    [DbConfigurationType(typeof(AudCalDbConfiguration))]
    public class AudCalContext : DbContext
    {
        /// <summary>
        /// Opens (and creates, when missing) the SQLite database file at databasePath.
        /// </summary>
        public AudCalContext(string databasePath)
            : this(new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = databasePath, ForeignKeys = true }.ConnectionString), true)
        {
        }

        /// <summary>
        /// The path constructor passes its own connection here with true, so the context disposes
        /// it. A caller's connection passed with false is not disposed by the context.
        /// </summary>
        public AudCalContext(DbConnection connection, bool contextOwnsConnection)
            : base(connection, contextOwnsConnection)
        {
        }

        /// <summary>
        /// These sets define the entity sets that AudCalSchemaInitializer walks to create the
        /// tables.
        /// </summary>
        public virtual DbSet<AmbientResult> AmbientResults { get; set; }
        public virtual DbSet<Audiometer> Audiometers { get; set; }
        public virtual DbSet<Booth> Booths { get; set; }
        public virtual DbSet<BoothTestResult> BoothTestResults { get; set; }
        public virtual DbSet<BroadBandResult> BroadBandResults { get; set; }
        public virtual DbSet<Calibrator> Calibrators { get; set; }
        public virtual DbSet<Coupler> Couplers { get; set; }
        public virtual DbSet<CrossTalkResult> CrossTalkResults { get; set; }
        public virtual DbSet<Customer> Customers { get; set; }
        public virtual DbSet<DistortionResult> DistortionResults { get; set; }
        public virtual DbSet<EquipmentUsedInTest> EquipmentUsedInTests { get; set; }
        public virtual DbSet<FreqModulationResult> FreqModulationResults { get; set; }
        public virtual DbSet<FrequencyResult> FrequencyResults { get; set; }
        public virtual DbSet<HearingLevelResult> HearingLevelResults { get; set; }
        public virtual DbSet<Image> Images { get; set; }
        public virtual DbSet<LinearityResult> LinearityResults { get; set; }
        public virtual DbSet<Location> Locations { get; set; }
        public virtual DbSet<Manufacturer> Manufacturers { get; set; }
        public virtual DbSet<Mastoid> Mastoids { get; set; }
        public virtual DbSet<MastoidCouplerResponseXref> MastoidCouplerResponseXrefs { get; set; }
        public virtual DbSet<Meter> Meters { get; set; }
        public virtual DbSet<Microphone> Microphones { get; set; }
        public virtual DbSet<Model> Models { get; set; }
        public virtual DbSet<NarrowBandResult> NarrowBandResults { get; set; }
        public virtual DbSet<Preamp> Preamps { get; set; }
        public virtual DbSet<PulseResult> PulseResults { get; set; }
        public virtual DbSet<ReceiverSet> ReceiverSets { get; set; }
        public virtual DbSet<RETSPLSave> RETSPLSaves { get; set; }
        public virtual DbSet<SchemaInfo> SchemaInfos { get; set; }
        public virtual DbSet<SpeechDistortionResult> SpeechDistortionResults { get; set; }
        public virtual DbSet<SpeechResult> SpeechResults { get; set; }
        public virtual DbSet<TestSuiteResult> TestSuiteResults { get; set; }
        public virtual DbSet<Transducer> Transducers { get; set; }
    }

    /// <summary>
    /// Registers System.Data.SQLite with EF6 in code (there is no app.config on .NET) and creates the
    /// schema on first use.
    /// </summary>
    public class AudCalDbConfiguration : DbConfiguration
    {
        public AudCalDbConfiguration()
        {
            // The plain ADO.NET factory and the EF6 factory are registered under separate
            // invariant names.
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            // The provider services come from the EF6 factory but are registered under
            // "System.Data.SQLite", the plain factory's name, so EF finds them for a
            // SQLiteConnection.
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            // EF runs this initializer when a context of this type first touches the database, not
            // on every context created.
            SetDatabaseInitializer(new AudCalSchemaInitializer());
        }
    }

    /// <summary>
    /// The SQLite EF6 provider cannot create a database from the model, so the tables, keys and
    /// foreign keys the entities' attributes give are created here from EF's store model, where missing.
    /// </summary>
    public class AudCalSchemaInitializer : IDatabaseInitializer<AudCalContext>
    {
        public void InitializeDatabase(AudCalContext context)
        {
            // The store-space container holds table names, column names and store type names
            // rather than CLR types. Single expects exactly one such container.
            var store = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace
                .GetItems<EntityContainer>(DataSpace.SSpace).Single();

            // Maps entity type names to table names, falling back to the set name when no table is
            // given. It is used both for CREATE TABLE and for the REFERENCES targets.
            var tableOf = store.EntitySets.ToDictionary(s => s.ElementType.Name, s => s.Table ?? s.Name);
            // Each constraint is grouped by its dependent end (ToRole), so each table collects the
            // foreign keys that leave it. An entity with none gets an empty group.
            var foreignKeys = store.AssociationSets
                .SelectMany(a => a.ElementType.ReferentialConstraints)
                .ToLookup(c => c.ToRole.GetEntityType().Name);

            foreach (var set in store.EntitySets)
            {
                var lines = new List<string>();
                // Non-nullable properties get NOT NULL. For AmbientResult, the long
                // BoothTestResultId gets NOT NULL, while the byte[] MeasuredThirdOctaveSPL stays
                // nullable.
                lines.AddRange(set.ElementType.Properties.Select(p => $"[{p.Name}] {p.TypeName}{(p.Nullable ? "" : " NOT NULL")}"));
                // A composite key lists its columns in key-member order.
                lines.Add($"PRIMARY KEY ({string.Join(", ", set.ElementType.KeyMembers.Select(k => $"[{k.Name}]"))})");
                foreach (var fk in foreignKeys[set.ElementType.Name])
                {
                    // FromRole is the principal end. For AmbientResult this yields FOREIGN KEY
                    // ([BoothTestResultId]) REFERENCES the BoothTestResult table's key columns.
                    lines.Add($"FOREIGN KEY ({string.Join(", ", fk.ToProperties.Select(p => $"[{p.Name}]"))}) " +
                              $"REFERENCES [{tableOf[fk.FromRole.GetEntityType().Name]}] ({string.Join(", ", fk.FromProperties.Select(p => $"[{p.Name}]"))})");
                }
                // Sets are created in store-model order. SQLite accepts a REFERENCES clause naming
                // a table that does not exist yet, because foreign keys are checked only when rows
                // change.
                context.Database.ExecuteSqlCommand($"CREATE TABLE IF NOT EXISTS [{tableOf[set.ElementType.Name]}] ({string.Join(", ", lines)})");
            }
        }
    }
}
