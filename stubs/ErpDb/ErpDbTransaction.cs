// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// A transaction: SQLite's, begun IMMEDIATE (the write lock is taken at once), so that two requests that both read and
// then write wait for each other (busy timeout) instead of one failing with "database is locked".

using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace ErpDb
{
    /// <summary>
    /// A transaction on an ErpDbConnection
    /// </summary>
    public sealed class ErpDbTransaction : DbTransaction
    {
        private readonly ErpDbConnection connection;

        internal ErpDbTransaction(ErpDbConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; private set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return IsolationLevel.Serializable; }
        }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
