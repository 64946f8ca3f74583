// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// The provider factory that Web.config registers under system.data/DbProviderFactories:
//   <add name="ERP stand-in" invariant="ErpDb" description="…" type="ErpDb.ErpDbFactory, ErpDb" />
// The app's data layer reaches it only through DbProviderFactories.GetFactory("ErpDb").

using System.Data.Common;

namespace ErpDb
{
    /// <summary>
    /// Makes the stand-in's connections, commands and parameters
    /// </summary>
    public sealed class ErpDbFactory : DbProviderFactory
    {
        /// <summary>
        /// The one instance (DbProviderFactories looks for this field)
        /// </summary>
        public static readonly ErpDbFactory Instance = new ErpDbFactory();

        private ErpDbFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new ErpDbConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new ErpDbCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new ErpDbParameter();
        }
    }
}
