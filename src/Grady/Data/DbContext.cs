using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Web;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace Grady.Data
{
    /// <summary>
    /// 参数类型 of the stored procedure builder
    /// </summary>
    public enum DataTypes
    {
        Char,
        Number9
    }

    /// <summary>
    /// 数据库上下文: runs SQL on the ERP database named by the connection string "ERP" in Web.config,
    /// through the ADO.NET provider that its providerName registers. One per service.
    /// </summary>
    public class DbContext : IDisposable
    {
        /// <summary>
        /// The name of the connection string
        /// </summary>
        public const string ConnectionName = "ERP";

        private const string RequestItemsKey = "Grady.Data.DbContext";
        private DbConnection connection;
        private DbTransaction transaction;
        private bool useTransaction;
        private bool sharedConnection;

        /// <summary>
        /// 新上下文; it is disposed when the web request ends
        /// </summary>
        public DbContext()
        {
            var context = HttpContext.Current;
            if (context != null)
            {
                var list = context.Items[RequestItemsKey] as List<DbContext>;
                if (list == null)
                    context.Items[RequestItemsKey] = list = new List<DbContext>();
                list.Add(this);
            }
        }

        /// <summary>
        /// Disposes the contexts made during the current web request (Application_EndRequest)
        /// </summary>
        public static void EndRequest()
        {
            var context = HttpContext.Current;
            var list = context == null ? null : context.Items[RequestItemsKey] as List<DbContext>;
            if (list == null)
                return;
            foreach (var db in list)
                db.Dispose();
            list.Clear();
        }

        /// <summary>
        /// SQL语句, parameters @0, @1 … in order
        /// </summary>
        public DbQuery Sql(string sql, params object[] args)
        {
            return new DbQuery(this, sql, args ?? new object[] { null });
        }

        /// <summary>
        /// 使用事务: the following commands run in one transaction until Commit or Rollback
        /// </summary>
        public DbContext UseTransaction(bool useTransaction = true)
        {
            if (transaction != null)
                Rollback();
            this.useTransaction = useTransaction;
            return this;
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            if (transaction != null)
                transaction.Commit();
            EndTransaction();
        }

        /// <summary>
        /// 回滚事务 (nothing when none is open)
        /// </summary>
        public void Rollback()
        {
            try
            {
                if (transaction != null)
                    transaction.Rollback();
            }
            catch (Exception ex)
            {
                LogUtil.Error(ex);
            }
            EndTransaction();
        }

        /// <summary>
        /// 共享连接: keep one open connection, so that temporary tables live from one command to the next
        /// </summary>
        public DbContext UseSharedConnection(bool shared)
        {
            sharedConnection = shared;
            if (!shared)
                CloseIfIdle();
            return this;
        }

        /// <summary>
        /// 更新
        /// </summary>
        public UpdateBuilder Update(string table)
        {
            return new UpdateBuilder(this, table);
        }

        /// <summary>
        /// 删除
        /// </summary>
        public DeleteBuilder Delete(string table)
        {
            return new DeleteBuilder(this, table);
        }

        /// <summary>
        /// 存储过程
        /// </summary>
        public StoredProcedureBuilder StoredProcedure(string name)
        {
            return new StoredProcedureBuilder(this, name);
        }

        /// <summary>
        /// 测试连接: true when the configured database opens
        /// </summary>
        public static bool TestConnect()
        {
            try
            {
                using (var conn = Open())
                    return conn.State == ConnectionState.Open;
            }
            catch (Exception ex)
            {
                LogUtil.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// 释放: rolls back an open transaction and closes the connection
        /// </summary>
        public void Dispose()
        {
            Rollback();
            sharedConnection = false;
            CloseIfIdle();
        }

        internal T Run<T>(string sql, IEnumerable<DbParameterValue> parameters, CommandType type, Func<DbCommand, T> action)
        {
            if (connection == null)
                connection = Open();
            if (useTransaction && transaction == null)
                transaction = connection.BeginTransaction();
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.CommandType = type;
                    cmd.Transaction = transaction;
                    foreach (var p in parameters)
                        cmd.Parameters.Add(p.Create(cmd));
                    return action(cmd);
                }
            }
            finally
            {
                CloseIfIdle();
            }
        }

        private static DbConnection Open()
        {
            var setting = ConfigurationManager.ConnectionStrings[ConnectionName];
            if (setting == null)
                throw new ConfigurationErrorsException("connection string '" + ConnectionName + "' is missing");
            var factory = DbProviderFactories.GetFactory(setting.ProviderName);
            var conn = factory.CreateConnection();
            conn.ConnectionString = setting.ConnectionString;
            conn.Open();
            return conn;
        }

        private void EndTransaction()
        {
            if (transaction != null)
                transaction.Dispose();
            transaction = null;
            useTransaction = false;
            CloseIfIdle();
        }

        private void CloseIfIdle()
        {
            if (connection != null && transaction == null && !sharedConnection)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }

    /// <summary>
    /// The body of a WHERE clause
    /// </summary>
    internal static class SqlWhere
    {
        /// <summary>
        /// The conditions AND-ed; 1=1 when there is none
        /// </summary>
        public static string And(IEnumerable<string> conditions)
        {
            var list = conditions.ToList();
            return list.Count == 0 ? "1=1" : string.Join(" AND ", list);
        }
    }

    /// <summary>
    /// A parameter value waiting for its command
    /// </summary>
    internal class DbParameterValue
    {
        public string Name;
        public object Value;
        public DbType? Type;
        public ParameterDirection Direction = ParameterDirection.Input;
        public DbParameter Parameter;

        public DbParameter Create(DbCommand cmd)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = Name;
            p.Direction = Direction;
            if (Type.HasValue)
                p.DbType = Type.Value;
            if (Type == DbType.Decimal)
            {
                ((IDbDataParameter)p).Precision = 18;
                ((IDbDataParameter)p).Scale = 9;
            }
            if (Type == DbType.String && Direction != ParameterDirection.Input)
                p.Size = 4000;
            p.Value = Plain(Value) ?? DBNull.Value;
            Parameter = p;
            return p;
        }

        internal static object Plain(object value)
        {
            var token = value as JValue;
            if (token != null)
                return token.Value;
            if (value is JToken)
                return value.ToString();
            return value;
        }
    }

    /// <summary>
    /// SQL命令: a statement with its positional parameters
    /// </summary>
    public class DbQuery
    {
        private readonly DbContext db;
        private readonly string sql;
        private readonly List<DbParameterValue> parameters;

        internal DbQuery(DbContext db, string sql, object[] args)
        {
            this.db = db;
            this.sql = sql;
            parameters = args.Select((a, i) => new DbParameterValue { Name = "@" + i, Value = a }).ToList();
        }

        /// <summary>
        /// 执行: rows affected
        /// </summary>
        public int Execute()
        {
            return db.Run(sql, parameters, CommandType.Text, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// 单个结果: a scalar (first column), a dynamic row or an entity; default when there is no row
        /// </summary>
        public T QuerySingle<T>()
        {
            return db.Run(sql, parameters, CommandType.Text, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                    return reader.Read() ? RowMapper.Map<T>(reader) : default(T);
            });
        }

        /// <summary>
        /// 单个结果 with a custom map of the row (null: the default map)
        /// </summary>
        public T QuerySingle<T>(Func<IDataRecord, T> map)
        {
            if (map == null)
                return QuerySingle<T>();
            return db.Run(sql, parameters, CommandType.Text, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                    return reader.Read() ? map(reader) : default(T);
            });
        }

        /// <summary>
        /// 单行: a dynamic row, null when there is none
        /// </summary>
        public dynamic QuerySingle()
        {
            return QuerySingle<object>();
        }

        /// <summary>
        /// 多行
        /// </summary>
        public List<T> QueryMany<T>()
        {
            return db.Run(sql, parameters, CommandType.Text, cmd =>
            {
                var list = new List<T>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        list.Add(RowMapper.Map<T>(reader));
                return list;
            });
        }
    }

    /// <summary>
    /// 更新构造器
    /// </summary>
    public class UpdateBuilder
    {
        private readonly DbContext db;
        private readonly string table;
        private readonly List<KeyValuePair<string, object>> columns = new List<KeyValuePair<string, object>>();
        private readonly List<KeyValuePair<string, object>> where = new List<KeyValuePair<string, object>>();

        internal UpdateBuilder(DbContext db, string table)
        {
            this.db = db;
            this.table = table;
        }

        /// <summary>
        /// 更新列
        /// </summary>
        public UpdateBuilder Column(string name, object value)
        {
            columns.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        /// <summary>
        /// 条件: column = value
        /// </summary>
        public UpdateBuilder Where(string column, object value)
        {
            where.Add(new KeyValuePair<string, object>(column, value));
            return this;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public int Execute()
        {
            int i = 0;
            string set = string.Join(",", columns.Select(c => c.Key + "=@" + i++));
            string cond = SqlWhere.And(where.Select(c => c.Key + "=@" + i++));
            var args = columns.Concat(where).Select(c => c.Value).ToArray();
            return db.Sql(string.Format("UPDATE {0} SET {1} WHERE {2}", table, set, cond), args).Execute();
        }
    }

    /// <summary>
    /// 删除构造器
    /// </summary>
    public class DeleteBuilder
    {
        private readonly DbContext db;
        private readonly string table;
        private readonly List<KeyValuePair<string, object>> where = new List<KeyValuePair<string, object>>();

        internal DeleteBuilder(DbContext db, string table)
        {
            this.db = db;
            this.table = table;
        }

        /// <summary>
        /// 条件: column = value
        /// </summary>
        public DeleteBuilder Where(string column, object value)
        {
            where.Add(new KeyValuePair<string, object>(column, value));
            return this;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public int Execute()
        {
            int i = 0;
            string cond = SqlWhere.And(where.Select(c => c.Key + "=@" + i++));
            return db.Sql(string.Format("DELETE FROM {0} WHERE {1}", table, cond), where.Select(c => c.Value).ToArray()).Execute();
        }
    }

    /// <summary>
    /// 存储过程构造器: named parameters, output parameters read after Execute
    /// </summary>
    public class StoredProcedureBuilder
    {
        private readonly DbContext db;
        private readonly string name;
        private readonly List<DbParameterValue> parameters = new List<DbParameterValue>();

        internal StoredProcedureBuilder(DbContext db, string name)
        {
            this.db = db;
            this.name = name;
        }

        private static DbType ToDbType(DataTypes type)
        {
            return type == DataTypes.Number9 ? DbType.Decimal : DbType.String;
        }

        /// <summary>
        /// 输入参数
        /// </summary>
        public StoredProcedureBuilder Parameter(string name, object value, DataTypes type)
        {
            parameters.Add(new DbParameterValue { Name = "@" + name, Value = value, Type = ToDbType(type) });
            return this;
        }

        /// <summary>
        /// 输出参数
        /// </summary>
        public StoredProcedureBuilder ParameterOut(string name, DataTypes type)
        {
            parameters.Add(new DbParameterValue { Name = "@" + name, Type = ToDbType(type), Direction = ParameterDirection.Output });
            return this;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public int Execute()
        {
            return db.Run(name, parameters, CommandType.StoredProcedure, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// 输出参数的值
        /// </summary>
        public T ParameterValue<T>(string outputName)
        {
            var p = parameters.FirstOrDefault(x => string.Equals(x.Name, "@" + outputName, StringComparison.OrdinalIgnoreCase));
            return p == null || p.Parameter == null ? default(T) : GConvert.To<T>(p.Parameter.Value);
        }
    }

    /// <summary>
    /// Maps a data row to a scalar, a dynamic row or an entity
    /// </summary>
    internal static class RowMapper
    {
        public static T Map<T>(IDataRecord record)
        {
            var type = typeof(T);
            if (type == typeof(object))
                return (T)(object)ToExpando(record);
            if (IsScalar(type))
                return GConvert.To<T>(record.IsDBNull(0) ? null : record.GetValue(0));
            var entity = Activator.CreateInstance<T>();
            var properties = Properties<T>.ByName;
            for (int i = 0; i < record.FieldCount; i++)
            {
                System.Reflection.PropertyInfo property;
                if (!properties.TryGetValue(record.GetName(i), out property) || record.IsDBNull(i))
                    continue;
                property.SetValue(entity, GConvert.ChangeType(record.GetValue(i), property.PropertyType));
            }
            return entity;
        }

        /// <summary>
        /// The writable properties of an entity type by name (any case), found once per type
        /// </summary>
        private static class Properties<T>
        {
            public static readonly Dictionary<string, System.Reflection.PropertyInfo> ByName = typeof(T).GetProperties().Where(p => p.CanWrite)
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        public static ExpandoObject ToExpando(IDataRecord record)
        {
            var row = new ExpandoObject();
            var dict = (IDictionary<string, object>)row;
            for (int i = 0; i < record.FieldCount; i++)
            {
                string name = record.GetName(i);
                if (!dict.ContainsKey(name))
                    dict[name] = record.IsDBNull(i) ? null : record.GetValue(i);
            }
            return row;
        }

        private static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }
    }
}
