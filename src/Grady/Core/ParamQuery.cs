using System;
using System.Collections.Generic;
using System.Linq;
using Grady.Data;

namespace Grady.Core
{
    /// <summary>
    /// 查询参数: a plain SELECT builder; conditions are AND-ed, every mutator returns this
    /// </summary>
    public class ParamQuery
    {
        private readonly ParamQueryData data = new ParamQueryData();

        /// <summary>
        /// 新实例
        /// </summary>
        public static ParamQuery Instance()
        {
            return new ParamQuery();
        }

        /// <summary>
        /// 查询列
        /// </summary>
        public ParamQuery Select(string sql)
        {
            data.Select = sql;
            return this;
        }

        /// <summary>
        /// 查询表 (with joins)
        /// </summary>
        public ParamQuery From(string sql)
        {
            data.From = sql;
            return this;
        }

        /// <summary>
        /// 条件: column = value
        /// </summary>
        public ParamQuery AndWhere(string column, object value)
        {
            data.Conditions.Add(string.Format("{0} = {1}", column, SqlValue.Literal(value)));
            return this;
        }

        /// <summary>
        /// 条件: the lambda returns the whole condition (column and value are not used)
        /// </summary>
        public ParamQuery AndWhere(string column, object value, Func<ParamQuery, string> cp, params object[] extend)
        {
            return AndWhere(cp);
        }

        /// <summary>
        /// 条件: the lambda returns the whole condition
        /// </summary>
        public ParamQuery AndWhere(Func<ParamQuery, string> cp)
        {
            string condition = cp(this);
            if (!string.IsNullOrWhiteSpace(condition))
                data.Conditions.Add("(" + condition + ")");
            return this;
        }

        /// <summary>
        /// 分组
        /// </summary>
        public ParamQuery GroupBy(string sql)
        {
            data.GroupBy = sql;
            return this;
        }

        /// <summary>
        /// 排序
        /// </summary>
        public ParamQuery OrderBy(string sql)
        {
            data.OrderBy = sql;
            return this;
        }

        /// <summary>
        /// 分组条件
        /// </summary>
        public ParamQuery Having(string sql)
        {
            data.Having = sql;
            return this;
        }

        /// <summary>
        /// 合计行: one totals row over the query's rows, returned with the paging result as summary
        /// </summary>
        public ParamQuery Summary(string selectList)
        {
            data.Summary = selectList;
            return this;
        }

        /// <summary>
        /// 分页: page from 1, rows per page
        /// </summary>
        public ParamQuery Paging(int page, int rows)
        {
            data.Page = page;
            data.Rows = rows;
            return this;
        }

        /// <summary>
        /// 查询数据 (the live state)
        /// </summary>
        public ParamQueryData GetData()
        {
            return data;
        }
    }

    /// <summary>
    /// 查询数据: the parts of a ParamQuery
    /// </summary>
    public class ParamQueryData
    {
        internal readonly List<string> Conditions = new List<string>();

        /// <summary>
        /// 查询列
        /// </summary>
        public string Select { get; set; }

        /// <summary>
        /// 查询表
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// 条件 without the where keyword (1=1 when there is none)
        /// </summary>
        public string WhereSql
        {
            get { return SqlWhere.And(Conditions); }
        }

        /// <summary>
        /// 分组
        /// </summary>
        public string GroupBy { get; internal set; }

        internal string OrderBy { get; set; }
        internal string Having { get; set; }
        internal string Summary { get; set; }
        internal int Page { get; set; }
        internal int Rows { get; set; }

        /// <summary>
        /// The SELECT statement without ORDER BY and paging
        /// </summary>
        internal string ToSql(string defaultTable)
        {
            string sql = string.Format("SELECT {0} FROM {1} WHERE {2}",
                string.IsNullOrWhiteSpace(Select) ? "*" : Select,
                string.IsNullOrWhiteSpace(From) ? defaultTable : From,
                WhereSql);
            if (!string.IsNullOrWhiteSpace(GroupBy))
                sql += " GROUP BY " + GroupBy;
            if (!string.IsNullOrWhiteSpace(Having))
                sql += " HAVING " + Having;
            return sql;
        }

        /// <summary>
        /// The SELECT statement with ORDER BY and, when asked for, one page
        /// </summary>
        internal string ToPagedSql(string defaultTable)
        {
            string sql = ToSql(defaultTable);
            if (Page > 0 && Rows > 0)
                return string.Format("{0} ORDER BY {1} OFFSET {2} ROWS FETCH NEXT {3} ROWS ONLY", sql,
                    string.IsNullOrWhiteSpace(OrderBy) ? "(SELECT NULL)" : OrderBy, (Page - 1) * Rows, Rows);
            if (!string.IsNullOrWhiteSpace(OrderBy))
                sql += " ORDER BY " + OrderBy;
            return sql;
        }
    }

    /// <summary>
    /// 更新参数
    /// </summary>
    public class ParamUpdate
    {
        internal string Table;
        internal readonly List<KeyValuePair<string, object>> Columns = new List<KeyValuePair<string, object>>();
        internal readonly List<string> Conditions = new List<string>();

        /// <summary>
        /// 新实例
        /// </summary>
        public static ParamUpdate Instance()
        {
            return new ParamUpdate();
        }

        /// <summary>
        /// 更新表
        /// </summary>
        public ParamUpdate Update(string table)
        {
            Table = table;
            return this;
        }

        /// <summary>
        /// 更新列
        /// </summary>
        public ParamUpdate Column(string column, object value)
        {
            Columns.Add(new KeyValuePair<string, object>(column, value));
            return this;
        }

        /// <summary>
        /// 条件: column = value
        /// </summary>
        public ParamUpdate AndWhere(string column, object value)
        {
            Conditions.Add(string.Format("{0} = {1}", column, SqlValue.Literal(value)));
            return this;
        }

        internal ParamUpdate AndWhere(string condition)
        {
            Conditions.Add(condition);
            return this;
        }
    }

    /// <summary>
    /// 新增参数
    /// </summary>
    public class ParamInsert
    {
        internal string Table;
        internal readonly List<KeyValuePair<string, object>> Columns = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// 新实例
        /// </summary>
        public static ParamInsert Instance()
        {
            return new ParamInsert();
        }

        /// <summary>
        /// 新增表
        /// </summary>
        public ParamInsert Insert(string table)
        {
            Table = table;
            return this;
        }

        /// <summary>
        /// 新增列
        /// </summary>
        public ParamInsert Column(string column, object value)
        {
            Columns.Add(new KeyValuePair<string, object>(column, value));
            return this;
        }
    }

    /// <summary>
    /// 删除参数
    /// </summary>
    public class ParamDelete
    {
        internal string Table;
        internal readonly List<string> Conditions = new List<string>();

        /// <summary>
        /// 新实例
        /// </summary>
        public static ParamDelete Instance()
        {
            return new ParamDelete();
        }

        /// <summary>
        /// 删除表
        /// </summary>
        public ParamDelete From(string table)
        {
            Table = table;
            return this;
        }

        /// <summary>
        /// 条件: column = value
        /// </summary>
        public ParamDelete AndWhere(string column, object value)
        {
            Conditions.Add(string.Format("{0} = {1}", column, SqlValue.Literal(value)));
            return this;
        }

        internal ParamDelete AndWhere(string condition)
        {
            Conditions.Add(condition);
            return this;
        }
    }
}
