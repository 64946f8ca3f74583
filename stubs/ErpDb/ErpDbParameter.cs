// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// Parameters and their collection. A parameter keeps what the app gives it; at execution ErpDbCommand binds the value
// to SQLite by the value's own type (ToSqlite below), not by DbType, because Mono.Data.Sqlite binds a decimal as TEXT.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace ErpDb
{
    /// <summary>
    /// A command parameter: "@0", "@1" … for text commands, "@name" for stored procedures
    /// </summary>
    public sealed class ErpDbParameter : DbParameter
    {
        private DbType dbType = DbType.String;
        private string name = string.Empty;
        private string sourceColumn = string.Empty;

        public ErpDbParameter()
        {
            Direction = ParameterDirection.Input;
        }

        public override DbType DbType
        {
            get { return dbType; }
            set { dbType = value; }
        }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get { return name; }
            set { name = value ?? string.Empty; }
        }

        public override byte Precision { get; set; }

        public override byte Scale { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn
        {
            get { return sourceColumn; }
            set { sourceColumn = value ?? string.Empty; }
        }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            dbType = DbType.String;
        }

        /// <summary>
        /// The name without its '@'
        /// </summary>
        internal string BareName
        {
            get { return name.TrimStart('@'); }
        }

        /// <summary>
        /// A value as SQLite should get it, with the DbType that makes Mono.Data.Sqlite bind it so:
        /// integers as INTEGER, decimal and floating values as REAL (double), booleans as 1 / 0, a DateTime as text,
        /// 'yyyy-MM-dd' when its time is midnight (a pure date, as the schema stores dates) else 'yyyy-MM-dd HH:mm:ss',
        /// everything else as text; null and DBNull as NULL.
        /// </summary>
        internal static object ToSqlite(object value, out DbType type)
        {
            type = DbType.String;
            if (value == null || value is DBNull)
            {
                type = DbType.Object;
                return DBNull.Value;
            }
            if (value is string)
                return value;
            if (value is bool)
            {
                type = DbType.Int64;
                return (bool)value ? 1L : 0L;
            }
            if (value is int || value is long || value is short || value is byte || value is sbyte
                || value is ushort || value is uint || value is Enum)
            {
                type = DbType.Int64;
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (value is ulong)
            {
                type = DbType.Double;
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            if (value is decimal || value is double || value is float)
            {
                type = DbType.Double;
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            if (value is DateTime)
            {
                var date = (DateTime)value;
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is byte[])
            {
                type = DbType.Binary;
                return value;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The parameters of an ErpDbCommand; names are found with or without '@', ignoring case
    /// </summary>
    public sealed class ErpDbParameterCollection : DbParameterCollection
    {
        private readonly List<ErpDbParameter> items = new List<ErpDbParameter>();
        private readonly object syncRoot = new object();

        public override int Count
        {
            get { return items.Count; }
        }

        public override object SyncRoot
        {
            get { return syncRoot; }
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        public override int Add(object value)
        {
            items.Add(Cast(value));
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            items.Clear();
        }

        public override bool Contains(object value)
        {
            return items.Contains(value as ErpDbParameter);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return items.IndexOf(value as ErpDbParameter);
        }

        public override int IndexOf(string parameterName)
        {
            string bare = (parameterName ?? string.Empty).TrimStart('@');
            return items.FindIndex(p => string.Equals(p.BareName, bare, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value)
        {
            items.Insert(index, Cast(value));
        }

        public override void Remove(object value)
        {
            items.Remove(value as ErpDbParameter);
        }

        public override void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index >= 0)
                items.RemoveAt(index);
        }

        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            int index = IndexOf(parameterName);
            return index < 0 ? null : items[index];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            items[index] = Cast(value);
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
                items.Add(Cast(value));
            else
                items[index] = Cast(value);
        }

        private static ErpDbParameter Cast(object value)
        {
            var parameter = value as ErpDbParameter;
            if (parameter == null)
                throw new InvalidCastException("ErpDbParameterCollection holds only ErpDbParameter objects.");
            return parameter;
        }
    }
}
