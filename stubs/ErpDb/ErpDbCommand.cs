// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// A command. CommandType.Text: the T-SQL goes through SqlRewriter; each resulting statement runs on SQLite with all the
// command's parameters (rows affected are summed), and EXEC statements call the stand-in procedures (Procedures.cs).
// CommandType.StoredProcedure: CommandText names the procedure, the parameters are its named arguments, and output
// parameters get the values that the procedure sets.

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace ErpDb
{
    /// <summary>
    /// A command on an ErpDbConnection
    /// </summary>
    public sealed class ErpDbCommand : DbCommand
    {
        private readonly ErpDbParameterCollection parameters = new ErpDbParameterCollection();
        private ErpDbConnection connection;
        private ErpDbTransaction transaction;
        private string commandText = string.Empty;

        public ErpDbCommand()
        {
            CommandTimeout = 30;
            CommandType = CommandType.Text;
            UpdatedRowSource = UpdateRowSource.None;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new ErpDbParameterCollection Parameters
        {
            get { return parameters; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (ErpDbConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (ErpDbTransaction)value; }
        }

        /// <summary>
        /// Does nothing in this stub, whereas SqlCommand tries to cancel a command that is running
        /// on the server.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Does nothing in this stub, whereas SqlCommand prepares the statement on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new ErpDbParameter();
        }

        public override int ExecuteNonQuery()
        {
            CheckOpen();
            if (CommandType == CommandType.StoredProcedure)
                return Call(new ProcedureCall(this, CommandText.Trim(), null));
            int total = 0;
            foreach (var statement in Statements())
                total += Run(statement);
            return total;
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            CheckOpen();
            var closeWith = (behavior & CommandBehavior.CloseConnection) != 0 ? connection : null;
            if (CommandType == CommandType.StoredProcedure)
                return Rows(Called(new ProcedureCall(this, CommandText.Trim(), null)), closeWith);
            var statements = Statements();
            if (statements.Length == 0)
                return new ErpDbDataReader(null, closeWith);                // only session options (SET …)
            // Every statement except the last runs here and its rows are dropped, so the reader
            // holds only the last statement's result set, unlike SqlCommand, whose reader gives
            // each result set in turn through NextResult.
            for (int i = 0; i < statements.Length - 1; i++)
                Run(statements[i]);
            var last = statements[statements.Length - 1];
            if (last.Procedure != null)
                return Rows(Called(new ProcedureCall(this, last.Procedure, Arguments(last))), closeWith);
            var cmd = Inner(last.Sql);
            try
            {
                return new ErpDbDataReader(cmd.ExecuteReader(), closeWith);
            }
            catch (SqliteException ex)
            {
                throw Error(ex, last.Sql);
            }
        }

        private Statement[] Statements()
        {
            if (string.IsNullOrWhiteSpace(CommandText))
                throw new InvalidOperationException("CommandText is empty.");
            return SqlRewriter.Rewrite(CommandText);
        }

        private int Run(Statement statement)
        {
            if (statement.Procedure != null)
                return Call(new ProcedureCall(this, statement.Procedure, Arguments(statement)));
            using (var cmd = Inner(statement.Sql))
            {
                try
                {
                    return cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    throw Error(ex, statement.Sql);
                }
            }
        }

        private static int Call(ProcedureCall call)
        {
            return Procedures.Run(call);
        }

        private static ProcedureCall Called(ProcedureCall call)
        {
            Procedures.Run(call);
            return call;
        }

        /// <summary>
        /// The rows a procedure returned (ProcedureCall.ReturnRows), else none
        /// </summary>
        private DbDataReader Rows(ProcedureCall call, DbConnection closeWith)
        {
            if (call.ResultSql == null)
                return new ErpDbDataReader(null, closeWith);
            var cmd = call.CreateCommand(call.ResultSql, call.ResultArgs);
            return cmd.ExecuteReader(closeWith != null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
        }

        /// <summary>
        /// EXEC's arguments: parameter references take the command's parameter values
        /// </summary>
        private List<object> Arguments(Statement statement)
        {
            var values = new List<object>();
            foreach (var argument in statement.Arguments)
            {
                if (argument.Parameter == null)
                {
                    values.Add(argument.Value);
                    continue;
                }
                var parameter = parameters[argument.Parameter];
                if (parameter == null)
                    throw new ErpDbException("Must declare the scalar variable \"" + argument.Parameter + "\".");
                values.Add(parameter.Value is DBNull ? null : parameter.Value);
            }
            return values;
        }

        /// <summary>
        /// A Mono.Data.Sqlite command for one statement, with every input parameter bound by its value's type
        /// </summary>
        private SqliteCommand Inner(string sql)
        {
            var cmd = connection.Inner.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = CommandTimeout;
            if (transaction != null)
                cmd.Transaction = transaction.Inner;
            foreach (ErpDbParameter parameter in parameters)
            {
                // In text commands, output and return-value parameters are not bound, and no
                // parameter gets a value written back afterwards, unlike SqlCommand, which sets
                // output and input-output parameters after the batch runs.
                if (parameter.Direction != ParameterDirection.Input && parameter.Direction != ParameterDirection.InputOutput)
                    continue;
                DbType type;
                var inner = cmd.CreateParameter();
                inner.ParameterName = "@" + parameter.BareName;
                inner.Value = ErpDbParameter.ToSqlite(parameter.Value, out type);
                inner.DbType = type;
                cmd.Parameters.Add(inner);
            }
            return cmd;
        }

        private void CheckOpen()
        {
            if (connection == null || connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command's connection is not open.");
        }

        /// <summary>
        /// Errors come out as ErpDbException with SQLite's message and the rewritten text, not as
        /// SqlException with SQL Server's error numbers.
        /// </summary>
        private static ErpDbException Error(SqliteException ex, string sql)
        {
            return new ErpDbException(ex.Message + Environment.NewLine + "SQLite text: " + sql, ex);
        }

        /// <summary>
        /// The connection and transaction, for a procedure's own statements
        /// </summary>
        internal ErpDbCommand Sibling(string sql, object[] args)
        {
            var cmd = new ErpDbCommand { Connection = connection, Transaction = transaction, CommandText = sql };
            for (int i = 0; i < (args ?? new object[0]).Length; i++)
                cmd.Parameters.Add(new ErpDbParameter { ParameterName = "@" + i, Value = args[i] ?? DBNull.Value });
            return cmd;
        }
    }
}
