// Stand-in for SQLite.CodeFirst's SqliteCreateDatabaseIfNotExists<TContext> (the package is not
// served here). Written from the callers in 017_DataAccess: when the SQLite file is missing (or
// empty, if asked), it creates the tables of the EF model in it, then calls Seed.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;

namespace SQLite.CodeFirst
{
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        private readonly DbModelBuilder _modelBuilder;
        private readonly bool _nullByteFileMeansNotExisting;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
            : this(modelBuilder, false)
        {
        }

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
        {
            _modelBuilder = modelBuilder;
            _nullByteFileMeansNotExisting = nullByteFileMeansNotExisting;
        }

        public virtual void InitializeDatabase(TContext context)
        {
            var connectionString = new DbConnectionStringBuilder { ConnectionString = context.Database.Connection.ConnectionString };
            var path = (string)connectionString["Data Source"];
            var file = new FileInfo(path);
            if (file.Exists && !(_nullByteFileMeansNotExisting && file.Length == 0))
                return;

            var model = _modelBuilder.Build(context.Database.Connection);
            using (var transaction = context.Database.BeginTransaction())
            {
                // Only the tables are made here; SQLite.CodeFirst also creates the indexes
                // declared with IndexAttribute.
                foreach (var sql in CreateTableStatements(model.StoreModel))
                    context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, sql);
                transaction.Commit();
            }

            Seed(context);
            context.SaveChanges();
        }

        protected virtual void Seed(TContext context)
        {
        }

        private static IEnumerable<string> CreateTableStatements(EdmModel storeModel)
        {
            var tables = storeModel.Container.EntitySets.ToDictionary(s => s.ElementType, s => s.Table ?? s.Name);

            foreach (var set in storeModel.Container.EntitySets)
            {
                var entity = set.ElementType;
                var keys = entity.KeyProperties;
                // A single store-generated key becomes SQLite's rowid, which the provider reads back
                // after an insert.
                bool rowIdKey = keys.Count == 1 && keys[0].IsStoreGeneratedIdentity;

                var lines = new List<string>();
                foreach (var p in entity.Properties)
                {
                    if (rowIdKey && p == keys[0])
                        lines.Add($"[{p.Name}] INTEGER PRIMARY KEY AUTOINCREMENT");
                    else
                        lines.Add($"[{p.Name}] {p.TypeName}" + (p.Nullable ? "" : " NOT NULL"));
                }

                if (!rowIdKey)
                    lines.Add($"PRIMARY KEY ({Columns(keys)})");

                foreach (var association in storeModel.AssociationTypes.Where(a => a.Constraint != null && a.Constraint.ToRole.GetEntityType() == entity))
                {
                    var constraint = association.Constraint;
                    var principal = tables[constraint.FromRole.GetEntityType()];
                    var onDelete = constraint.FromRole.DeleteBehavior == OperationAction.Cascade ? " ON DELETE CASCADE" : "";
                    lines.Add($"FOREIGN KEY ({Columns(constraint.ToProperties)}) REFERENCES [{principal}] ({Columns(constraint.FromProperties)}){onDelete}");
                }

                yield return $"CREATE TABLE [{tables[entity]}] (\n  {string.Join(",\n  ", lines)}\n)";
            }
        }

        private static string Columns(IEnumerable<EdmProperty> properties)
        {
            return string.Join(", ", properties.Select(p => $"[{p.Name}]"));
        }
    }
}
