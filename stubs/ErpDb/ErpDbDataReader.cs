// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// A data reader that gives values as SqlClient would give them to the app: a REAL as decimal, an INTEGER as int when
// it fits (else long), TEXT as string, NULL as DBNull. It reads each value's SQLite storage class itself
// (sqlite3_column_type and friends on Mono.Data.Sqlite's statement handle), because Mono.Data.Sqlite converts by the
// declared column type: a REAL column comes back as float (7 digits), an INT column of CREATE TABLE … AS overflows.

using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Data.Sqlite;

namespace ErpDb
{
    /// <summary>
    /// The rows of one statement (or none, for a procedure that returns no rows)
    /// </summary>
    public sealed class ErpDbDataReader : DbDataReader
    {
        private const int SqliteInteger = 1, SqliteFloat = 2, SqliteText = 3, SqliteBlob = 4;

        private static readonly FieldInfo activeStatementField =
            typeof(SqliteDataReader).GetField("_activeStatement", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo statementHandleField = activeStatementField == null ? null :
            activeStatementField.FieldType.GetField("_sqlite_stmt", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo handleField =
            typeof(CriticalHandle).GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly SqliteDataReader inner;
        private readonly DbConnection closeWith;
        private bool onRow;
        private bool closed;
        private IntPtr statement;

        internal ErpDbDataReader(SqliteDataReader inner, DbConnection closeWith)
        {
            this.inner = inner;
            this.closeWith = closeWith;
        }

        public override int FieldCount
        {
            get { return inner == null ? 0 : inner.FieldCount; }
        }

        public override bool HasRows
        {
            get { return inner != null && inner.HasRows; }
        }

        public override bool IsClosed
        {
            get { return closed; }
        }

        public override int RecordsAffected
        {
            get { return inner == null ? -1 : inner.RecordsAffected; }
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool Read()
        {
            onRow = inner != null && inner.Read();
            return onRow;
        }

        public override bool NextResult()
        {
            onRow = false;
            statement = IntPtr.Zero;
            return inner != null && inner.NextResult();
        }

        public override void Close()
        {
            if (closed)
                return;
            closed = true;
            if (inner != null)
                inner.Close();
            if (closeWith != null)
                closeWith.Close();
        }

        public override string GetName(int ordinal)
        {
            return inner.GetName(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new IndexOutOfRangeException("No column named " + name);
        }

        public override string GetDataTypeName(int ordinal)
        {
            return inner.GetDataTypeName(ordinal);
        }

        /// <summary>
        /// The type of the current row's value (object when there is no row or the value is NULL)
        /// </summary>
        public override Type GetFieldType(int ordinal)
        {
            object value = onRow ? GetValue(ordinal) : null;
            return value == null || value is DBNull ? typeof(object) : value.GetType();
        }

        public override object GetValue(int ordinal)
        {
            if (!onRow)
                throw new InvalidOperationException("No current row.");
            if (ordinal < 0 || ordinal >= FieldCount)
                throw new IndexOutOfRangeException("No column " + ordinal);
            IntPtr stmt = Statement();
            switch (Native.sqlite3_column_type(stmt, ordinal))
            {
                case SqliteInteger:
                    long number = Native.sqlite3_column_int64(stmt, ordinal);
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                case SqliteFloat:
                    double real = Native.sqlite3_column_double(stmt, ordinal);
                    if (double.IsNaN(real) || double.IsInfinity(real) || Math.Abs(real) >= 7.9e28)
                        return real;
                    return (decimal)real;
                case SqliteText:
                    IntPtr text = Native.sqlite3_column_text(stmt, ordinal);
                    int length = Native.sqlite3_column_bytes(stmt, ordinal);
                    var bytes = new byte[length];
                    if (length > 0)
                        Marshal.Copy(text, bytes, 0, length);
                    return Encoding.UTF8.GetString(bytes);
                case SqliteBlob:
                    IntPtr blob = Native.sqlite3_column_blob(stmt, ordinal);
                    var data = new byte[Native.sqlite3_column_bytes(stmt, ordinal)];
                    if (data.Length > 0)
                        Marshal.Copy(blob, data, 0, data.Length);
                    return data;
                default:
                    return DBNull.Value;
            }
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) is DBNull;
        }

        /// <summary>
        /// Unlike SqlDataReader, whose GetBoolean throws InvalidCastException for any column that
        /// is not bit, this stub also takes text: "1" or "true" in any case gives true, and any
        /// other text gives false. Other values go through Convert.ToBoolean.
        /// </summary>
        public override bool GetBoolean(int ordinal)
        {
            object value = GetValue(ordinal);
            string text = value as string;
            if (text != null)
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            object value = GetValue(ordinal);
            // Unlike SqlDataReader, which throws InvalidCastException for a column that is not
            // binary, a value here that is not a blob is read as the UTF-8 bytes of its invariant
            // text.
            var data = value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (buffer == null)
                return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override char GetChar(int ordinal)
        {
            return GetString(ordinal)[0];
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string text = GetString(ordinal);
            if (buffer == null)
                return text.Length;
            int count = (int)Math.Max(0, Math.Min(length, text.Length - dataOffset));
            text.CopyTo((int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        /// <summary>
        /// This getter, like each typed getter after it, converts whatever value the row holds
        /// through Convert, so the text "12" gives 12 from GetInt32 or GetDecimal. SqlDataReader
        /// instead throws InvalidCastException when the column's type does not match the getter.
        /// </summary>
        public override DateTime GetDateTime(int ordinal)
        {
            return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override Guid GetGuid(int ordinal)
        {
            object value = GetValue(ordinal);
            return value is byte[] ? new Guid((byte[])value) : new Guid(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Here any value gives its invariant text: an INTEGER 3 gives "3", and NULL gives an empty
        /// string, because Convert.ToString of DBNull is empty. SqlDataReader throws
        /// InvalidCastException for a column that is not text, and SqlNullValueException for NULL.
        /// </summary>
        public override string GetString(int ordinal)
        {
            return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The sqlite3_stmt behind Mono.Data.Sqlite's reader (the same for every row of one statement)
        /// </summary>
        private IntPtr Statement()
        {
            if (statement == IntPtr.Zero)
            {
                if (statementHandleField == null || handleField == null)
                    throw new NotSupportedException("ErpDb: this Mono.Data.Sqlite has no statement handle where expected.");
                object active = activeStatementField.GetValue(inner);
                var handle = (CriticalHandle)statementHandleField.GetValue(active);
                statement = (IntPtr)handleField.GetValue(handle);
            }
            return statement;
        }

        private static class Native
        {
            // "sqlite3" is mapped to libsqlite3.so.0 by Mono's /etc/mono/config, as for Mono.Data.Sqlite itself
            [DllImport("sqlite3")]
            public static extern int sqlite3_column_type(IntPtr stmt, int column);

            [DllImport("sqlite3")]
            public static extern long sqlite3_column_int64(IntPtr stmt, int column);

            [DllImport("sqlite3")]
            public static extern double sqlite3_column_double(IntPtr stmt, int column);

            [DllImport("sqlite3")]
            public static extern IntPtr sqlite3_column_text(IntPtr stmt, int column);

            [DllImport("sqlite3")]
            public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int column);

            [DllImport("sqlite3")]
            public static extern int sqlite3_column_bytes(IntPtr stmt, int column);
        }
    }
}
