// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// The error the stand-in raises for what SQL Server would reject (an unknown procedure) and for SQLite's own errors,
// which it passes on with the rewritten SQL, so that a developer sees what SQLite was given.

using System;
using System.Data.Common;

namespace ErpDb
{
    /// <summary>
    /// A database error from the stand-in
    /// </summary>
    [Serializable]
    public sealed class ErpDbException : DbException
    {
        public ErpDbException(string message)
            : base(message)
        {
        }

        public ErpDbException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
