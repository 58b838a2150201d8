/*
 * Sets up Entity Framework 6 to store the data models in a SQLite file. SqLiteDbContext opens the
 * file at a given path and exposes the Shares, Files and SessionEvents tables. It also maps the
 * relationships among shares, journal entries and files, and can delete and recreate the database.
 * MyConfiguration, picked up by Entity Framework as code-based configuration, registers the SQLite
 * provider factory, connection factory, factory resolver and provider services. Initializer
 * creates the database when absent and fills SessionEvents with 850 generated rows.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using DataAccess.Migrations;
using DataAccess.Models;
using SQLite.CodeFirst;

namespace DataAccess
{
    public class SqLiteDbContext : DbContext
    {
        private readonly string _dbFilePath;

        /// <summary>
        /// The path is wrapped in a Data Source connection string; because that string contains
        /// '=', the base class treats it as a connection string rather than a name.
        /// </summary>
        public SqLiteDbContext(string dbFilePath)
            : base(new SQLiteConnectionStringBuilder(string.Format("Data Source={0}", dbFilePath)).ToString())
        {
            _dbFilePath = dbFilePath;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The initializer receives the same modelBuilder instance that the mappings below are
            // added to.
            var sqliteConnectionInitializer = new SqliteMigrationDatabaseInitializer<SqLiteDbContext>(modelBuilder);
            Database.SetInitializer(sqliteConnectionInitializer);

            //See this for an explanation as to why the Fluent API relationship mapping is used
            //https://stackoverflow.com/questions/11479120/ef-code-first-many-to-many-self-referencing/11480375#11480375

            modelBuilder.Entity<ShareDataModel>()
                .HasMany(s => s.LocalClientJournal)
                .WithRequired(f => f.Share);

            // Each share must have an ACL; the share reader's BuildShareAcl reads it without a
            // null check.
            modelBuilder.Entity<ShareDataModel>()
                .HasRequired(s => s.ShareAcl);

            // Shares form an optional parent-child hierarchy.
            modelBuilder.Entity<ShareDataModel>()
                .HasMany(s => s.SubShares)
                .WithOptional(s => s.ParentShare);

            // Files form a tree through an optional Parent, which the share reader walks down
            // through Children.
            modelBuilder.Entity<VirtualFileDataModel>()
                .HasMany(f => f.Children) //If you want to be able to access Children added to the Child entity
                .WithOptional(f => f.Parent);

            // A file may exist without a share.
            modelBuilder.Entity<VirtualFileDataModel>()
                .HasOptional(f => f.Share)
                .WithMany(s => s.Files);

            // Many-to-many link between files and sub-shares, which Entity Framework keeps in a
            // join table.
            modelBuilder.Entity<VirtualFileDataModel>()
                .HasMany(f => f.SubShares)
                .WithMany(s => s.SubShareFiles);
        }

        public DbSet<ShareDataModel> Shares { get; set; }
        public DbSet<VirtualFileDataModel> Files { get; set; }
        public DbSet<SessionEvent> SessionEvents { get; set; }

        /// <summary>
        /// Deletes the database file if present, then forces the initializer to run again with
        /// Initialize(true); any failure is swallowed, so callers can't tell whether it worked.
        /// </summary>
        public void DropDataBase()
        {
            try
            {
                if (System.IO.File.Exists(_dbFilePath))
                {
                    System.IO.File.Delete(_dbFilePath);
                }

                Database.Initialize(true);
            }
            catch
            {
            }
        }
    }

    //https://stackoverflow.com/questions/9205008/no-database-provider-has-been-configured-for-this-dbcontext-when-trying-to-merg/15074163#15074163
    public class MyConfiguration : DbConfiguration
    {
        public MyConfiguration()
        {
            // Registered under the invariant name "System.Data.SQLite", the same name the provider
            // services are registered under below.
            SetProviderFactory("System.Data.SQLite", new System.Data.SQLite.EF6.SQLiteProviderFactory());
            SetDefaultConnectionFactory(new SqLiteConnectionFactory());
            // Without a provider registration in the application config, EF6 finds neither the
            // factory of an SQLiteConnection nor the provider services: both are given here.
            SetProviderFactoryResolver(new SqLiteProviderFactoryResolver());
            SetProviderServices("System.Data.SQLite", (DbProviderServices)System.Data.SQLite.EF6.SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }

    public class SqLiteProviderFactoryResolver : IDbProviderFactoryResolver
    {
        /// <summary>
        /// Checks for SQLite first, then EntityConnection, and only then falls back to the
        /// factories registered in the machine or application configuration.
        /// </summary>
        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            if (connection is SQLiteConnection) return System.Data.SQLite.EF6.SQLiteProviderFactory.Instance;
            if (connection is EntityConnection) return EntityProviderFactory.Instance;
            return DbProviderFactories.GetFactory(connection);
        }
    }

    public class SqLiteConnectionFactory : System.Data.Entity.Infrastructure.IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new SQLiteConnection(nameOrConnectionString);
        }
    }

    public class Initializer : SqliteCreateDatabaseIfNotExists<SqLiteDbContext>
    {
        public Initializer(DbModelBuilder modelBuilder)
            : base(modelBuilder)
        {
        }

        public Initializer(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
            : base(modelBuilder, nullByteFileMeansNotExisting)
        {
        }

        /// <summary>
        /// Adds 850 events, more than the 800 that SessionDataAccess pages through. Every fifth row
        /// gets an error message and every third is cancelled, so i = 0 and i = 15 get both.
        /// StartTime is i seconds after now and EndTime is i minutes after, so the two differ for
        /// every i above 0.
        /// </summary>
        protected override void Seed(SqLiteDbContext context)
        {
            for (int i = 0; i < 850; i++)
            {
                var item = new SessionEvent()
                {
                    StartTime = DateTime.Now + new TimeSpan(0, 0, i),
                    EndTime = DateTime.Now + new TimeSpan(0, i, 0),
                    FileName = String.Format("File {0}.txt", i),
                    SizeInBytes = 1250 + i
                };

                if (i % 5 == 0) item.ErrorMessage = "Failed to upload or download";
                if (i % 3 == 0) item.Cancelled = true;

                context.SessionEvents.Add(item);
            }

            base.Seed(context);
        }
    }
}
