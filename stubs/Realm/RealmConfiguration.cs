// Stand-in for Realm (Realms): the configuration (file, schema version, migration) and the migration's two views.
using System;
using System.IO;

namespace Realms
{
    public abstract class RealmConfigurationBase
    {
        /// <summary>
        /// A relative path (or none, giving "default.realm") is placed under LocalApplicationData.
        /// </summary>
        protected RealmConfigurationBase(string optionalPath)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            DatabasePath = Path.GetFullPath(Path.Combine(folder, optionalPath ?? "default.realm"));
        }

        public string DatabasePath { get; }

        /// <summary>
        /// Opening a file stored with a lower version runs the migration first; a higher stored
        /// version refuses to open.
        /// </summary>
        public ulong SchemaVersion { get; set; }
    }

    public class RealmConfiguration : RealmConfigurationBase
    {
        public delegate void MigrationCallbackDelegate(Migration migration, ulong oldSchemaVersion);

        public RealmConfiguration(string optionalPath = null) : base(optionalPath)
        {
        }

        public MigrationCallbackDelegate MigrationCallback { get; set; }
    }

    /// <summary>
    /// OldRealm is the stored data as it was before the migration, read only through All(className);
    /// NewRealm is the store itself, inside the migration's write transaction.
    /// </summary>
    public class Migration
    {
        internal Migration(Realm oldRealm, Realm newRealm)
        {
            OldRealm = oldRealm;
            NewRealm = newRealm;
        }

        public Realm OldRealm { get; }

        public Realm NewRealm { get; }
    }
}
