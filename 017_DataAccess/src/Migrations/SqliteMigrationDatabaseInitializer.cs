using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Reflection;
using SQLite.CodeFirst;

namespace DataAccess.Migrations
{
    class SqliteMigrationDatabaseInitializer<TContext> : SqliteCreateDatabaseIfNotExists<TContext>, IDatabaseInitializer<TContext> where TContext : DbContext
    {
        public SqliteMigrationDatabaseInitializer(DbModelBuilder modelBuilder) : base(modelBuilder)
        {
        }
        
        /// <summary>
        /// Implemented explicitly, so a call through IDatabaseInitializer runs the base creation
        /// step first and the migration step after it.
        /// </summary>
        void IDatabaseInitializer<TContext>.InitializeDatabase(TContext context)
        {
            base.InitializeDatabase(context);
            if (context.Database.Exists())
                Migrate(context);
        }

        private void Migrate(DbContext context)
        {
            string migrationDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Migrations", "Scripts");
            int currentVersion = context.Database.SqlQuery<int>("PRAGMA user_version").First();

            int numTables = context.Database.SqlQuery<int>("SELECT COUNT(*) FROM sqlite_master AS TABLES WHERE TYPE = 'table'").First();
            if (numTables == 0)
                context.Database.ExecuteSqlCommand(File.ReadAllText(Path.Combine(migrationDir, @"initial.sql")));

            // Directory.GetFiles has no guaranteed order, so the scripts are sorted by version.
            foreach (string file in Directory.GetFiles(migrationDir, @"*.sql").OrderBy(f => Int32.TryParse(Path.GetFileName(f).Split('.').First(), out int v) ? v : 0))
            {
                // Example: with user_version 3, scripts 2.sql and 3.sql are skipped and 4.sql
                // runs; initial.sql does not parse as a number, so the loop never runs it again.
                if (!Int32.TryParse(Path.GetFileName(file).Split('.').First(), out int fileVersion) || fileVersion <= currentVersion)
                    continue;

                string sql = File.ReadAllText(file);

                context.Database.ExecuteSqlCommand(sql);
            }
        }
    }
}
