// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// What a stand-in procedure (Procedures.cs) gets: its arguments, the caller's connection and transaction to run its
// own SQL on, a way to set output parameters and a way to return rows.

using System;
using System.Collections.Generic;
using System.Globalization;

namespace ErpDb
{
    /// <summary>
    /// One call of a stored procedure: positional (EXEC name @0, 'x', 1) or named (CommandType.StoredProcedure)
    /// </summary>
    internal sealed class ProcedureCall
    {
        private readonly ErpDbCommand command;
        private readonly List<object> positional;

        internal ProcedureCall(ErpDbCommand command, string name, List<object> positional)
        {
            this.command = command;
            this.positional = positional;
            // Only a "dbo." prefix is dropped. SQL Server also resolves bracketed names such as
            // [dbo].[X], which stay unknown here.
            Name = name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        /// <summary>
        /// The procedure's name as called
        /// </summary>
        public string Name { get; private set; }

        internal string ResultSql { get; private set; }

        internal object[] ResultArgs { get; private set; }

        /// <summary>
        /// An argument: the index-th of an EXEC call, or the parameter named name of a stored-procedure command;
        /// null when it is missing or NULL
        /// </summary>
        public object Arg(int index, string name)
        {
            if (positional != null)
                return index < positional.Count ? positional[index] : null;
            // A missing named argument gives null. SQL Server raises "expects parameter" when the
            // procedure gives that argument no default.
            var parameter = command.Parameters[name];
            return parameter == null || parameter.Value is DBNull ? null : parameter.Value;
        }

        /// <summary>
        /// An argument as text (null stays null)
        /// </summary>
        public string Text(int index, string name)
        {
            object value = Arg(index, name);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An argument as a number (null and '' give 0)
        /// </summary>
        public decimal Number(int index, string name)
        {
            object value = Arg(index, name);
            return value == null || "".Equals(value) ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets an output parameter of a stored-procedure command (nothing for an EXEC call, which has none)
        /// </summary>
        public void SetOutput(string name, object value)
        {
            if (positional != null)
                return;
            var parameter = command.Parameters[name];
            if (parameter == null)
                throw new ErpDbException("Procedure " + Name + " expects parameter '@" + name.TrimStart('@') + "', which was not supplied.");
            parameter.Value = value ?? DBNull.Value;
        }

        /// <summary>
        /// Runs SQL (T-SQL, through the rewriter, parameters @0, @1 …) on the caller's connection and transaction:
        /// rows affected
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            using (var cmd = CreateCommand(sql, args))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The first column of the first row (null when there is none)
        /// </summary>
        public object Scalar(string sql, params object[] args)
        {
            using (var cmd = CreateCommand(sql, args))
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        /// <summary>
        /// The rows that the procedure returns to a reader: this query's, run when the caller reads
        /// </summary>
        public void ReturnRows(string sql, params object[] args)
        {
            ResultSql = sql;
            ResultArgs = args;
        }

        internal ErpDbCommand CreateCommand(string sql, object[] args)
        {
            return command.Sibling(sql, args);
        }
    }
}
