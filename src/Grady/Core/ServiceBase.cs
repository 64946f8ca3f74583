using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace Grady.Core
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public class ModelBase
    {
    }

    /// <summary>
    /// 主键 of an entity
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>
    /// 编辑事件参数: what the edit hooks see and change
    /// </summary>
    public class EditEventArgs
    {
        public DbContext db { get; set; }
        public JToken form { get; set; }
        public object formOld { get; set; }
        public bool formIsNew { get; set; }
        public JToken row { get; set; }
        public JToken list { get; set; }
        public OptType type { get; set; }
        public RequestWrapper wrapper { get; set; }
        public dynamic executeValue { get; set; }
    }

    /// <summary>
    /// An INSERT, UPDATE or DELETE ready to run
    /// </summary>
    public class ExecuteBuilder
    {
        private readonly DbContext db;
        private readonly string sql;
        private readonly object[] args;

        internal ExecuteBuilder(DbContext db, string sql, object[] args)
        {
            this.db = db;
            this.sql = sql;
            this.args = args;
        }

        /// <summary>
        /// 执行: rows affected
        /// </summary>
        public int Execute()
        {
            return db.Sql(sql, args).Execute();
        }
    }

    /// <summary>
    /// 服务基类: queries through settings, the edit flow with its hooks, and the service's db context
    /// </summary>
    public class ServiceBase<T> where T : ModelBase, new()
    {
        private DbContext context;
        private readonly MsgInfo msg = new MsgInfo();

        /// <summary>
        /// 数据库上下文 of this service
        /// </summary>
        protected DbContext db
        {
            // The context is created once, on first use, and shared by every query and by the edit
            // transaction of this service instance.
            get { return context ?? (context = new DbContext()); }
        }

        /// <summary>
        /// 消息
        /// </summary>
        public MsgInfo Msg
        {
            get { return msg; }
        }

        /// <summary>
        /// The table when a query gives no FROM: the entity's name
        /// </summary>
        private static string DefaultTable
        {
            // T's class name is used as the table name.
            get { return typeof(T).Name; }
        }

        #region 查询

        /// <summary>
        /// The query's SELECT (ordered, paged when asked) on this service's db
        /// </summary>
        private DbQuery Query(ParamQuery pq)
        {
            return db.Sql(pq.GetData().ToPagedSql(DefaultTable));
        }

        /// <summary>
        /// 分页查询: { rows, total } and summary when the query asks for one
        /// </summary>
        public dynamic GetDynamicListWithPaging(ParamQuery pq)
        {
            var data = pq.GetData();
            var rows = Query(pq).QueryMany<dynamic>();
            dynamic result = new ExpandoObject();
            result.rows = rows;
            // When paging, the total is a separate COUNT over the unpaged SQL. Otherwise it is the
            // number of rows returned.
            result.total = data.Page > 0 && data.Rows > 0
                ? db.Sql(string.Format("SELECT COUNT(1) FROM ({0}) AS T", data.ToSql(DefaultTable))).QuerySingle<int>()
                : rows.Count;
            if (!string.IsNullOrWhiteSpace(data.Summary))
                result.summary = db.Sql(string.Format("SELECT {0} FROM ({1}) AS T", data.Summary, data.ToSql(DefaultTable))).QuerySingle();
            return result;
        }

        /// <summary>
        /// 列表查询
        /// </summary>
        public List<dynamic> GetDynamicList(ParamQuery pq)
        {
            return Query(pq).QueryMany<dynamic>();
        }

        /// <summary>
        /// 单行查询: the first row, null when there is none
        /// </summary>
        public dynamic GetDynamic(ParamQuery pq)
        {
            return Query(pq).QuerySingle();
        }

        /// <summary>
        /// 实体列表
        /// </summary>
        public List<T> GetModelList(ParamQuery pq)
        {
            return Query(pq).QueryMany<T>();
        }

        /// <summary>
        /// 实体: the first row, null when there is none
        /// </summary>
        public T GetModel(ParamQuery pq)
        {
            return Query(pq).QuerySingle<T>();
        }

        /// <summary>
        /// 字段: the first column of the first row, default when there is none
        /// </summary>
        public TField GetField<TField>(ParamQuery pq)
        {
            return Query(pq).QuerySingle<TField>();
        }

        #endregion

        #region 编辑

        /// <summary>
        /// 新增
        /// </summary>
        public int Insert(ParamInsert param)
        {
            return BuilderParse(param).Execute();
        }

        /// <summary>
        /// 更新
        /// </summary>
        public int Update(ParamUpdate param)
        {
            return BuilderParse(param).Execute();
        }

        /// <summary>
        /// INSERT from a ParamInsert
        /// </summary>
        protected ExecuteBuilder BuilderParse(ParamInsert param)
        {
            // Values are positional, so column i binds to @i.
            var args = param.Columns.Select(c => c.Value).ToArray();
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", param.Table,
                string.Join(",", param.Columns.Select(c => c.Key)),
                string.Join(",", param.Columns.Select((c, i) => "@" + i)));
            return new ExecuteBuilder(db, sql, args);
        }

        /// <summary>
        /// UPDATE from a ParamUpdate
        /// </summary>
        protected ExecuteBuilder BuilderParse(ParamUpdate param)
        {
            var args = param.Columns.Select(c => c.Value).ToArray();
            string where = SqlWhere.And(param.Conditions);
            string set = string.Join(",", param.Columns.Select((c, i) => c.Key + "=@" + i));
            if (param.Columns.Count == 0)
            {
                // nothing but the key was posted: touch the row, so that it counts as saved
                string column = (param.Conditions.FirstOrDefault() ?? "").Split('=')[0].Trim();
                set = column + "=" + column;
            }
            return new ExecuteBuilder(db, string.Format("UPDATE {0} SET {1} WHERE {2}", param.Table, set, where), args);
        }

        /// <summary>
        /// DELETE from a ParamDelete
        /// </summary>
        protected ExecuteBuilder BuilderParse(ParamDelete param)
        {
            string sql = string.Format("DELETE FROM {0} WHERE {1}", param.Table, SqlWhere.And(param.Conditions));
            // There are no arguments, because the values are already written into the conditions.
            return new ExecuteBuilder(db, sql, new object[0]);
        }

        /// <summary>
        /// 编辑: the form (insert when its key is not found, else update) and the list's inserted, updated
        /// and deleted rows, in one transaction, with the hooks. Returns the rows affected.
        /// </summary>
        public int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, JObject data)
        {
            var types = new Dictionary<string, OptType>
            {
                {"deleted", OptType.Delete},
                {"updated", OptType.Update},
                {"inserted", OptType.Insert}
            };
            int rowsAffected = 0;
            Logger("编辑记录", () =>
            {
                // The transaction starts before the old row is read, so that read is inside it.
                db.UseTransaction(true);
                var args = new EditEventArgs { db = db, form = data["form"], list = data["list"] };
                if (data["form"] != null && formWrapper != null)
                {
                    args.wrapper = formWrapper;
                    // An empty JObject marks "no row found".
                    args.formOld = GetDynamic(formWrapper.SetRequestData(args.form).ToParamQuery()) ?? new JObject();
                    if (!OnBeforEdit(args))
                    {
                        db.Rollback();
                        return;
                    }
                    // This is decided after OnBeforEdit, so that hook can change between insert
                    // and update by replacing formOld.
                    args.formIsNew = args.formOld is JObject;
                    if (!OnBeforEditMaster(args))
                    {
                        db.Rollback();
                        return;
                    }
                    // The form is loaded again because OnBeforEditMaster may have replaced or
                    // changed args.form.
                    formWrapper.SetRequestData(args.form);
                    rowsAffected = args.formIsNew
                        ? BuilderParse(formWrapper.ToParamInsert()).Execute()
                        : BuilderParse(formWrapper.ToParamUpdate()).Execute();
                    args.executeValue = rowsAffected;
                    OnAfterEditMaster(args);
                    if (!args.formIsNew)
                    {
                        // After an update, identifier-named columns of the old row that are
                        // missing from the form are copied into it, so the detail hooks can see
                        // them. A null value is copied as an empty string.
                        EachHelper.EachObjectProperty(args.formOld, (i, name, value) =>
                        {
                            if (IsIdentifier(name) && args.form[name] == null)
                                args.form[name] = JToken.FromObject(value ?? string.Empty);
                        });
                    }
                }
                if (data["list"] != null && listWrapper != null)
                {
                    args.wrapper = listWrapper;
                    // Only deleted, updated and inserted are acted on, in the order they appear in
                    // the JSON.
                    foreach (var changes in data["list"].Children().OfType<JProperty>())
                    {
                        if (!types.ContainsKey(changes.Name))
                            continue;
                        // The rows are copied first, so a hook that changes the list does not
                        // disturb this loop.
                        foreach (var row in changes.Value.Children().ToList())
                        {
                            args.row = row;
                            args.type = types[changes.Name];
                            // False skips this row only, and the transaction goes on.
                            if (!OnBeforEditDetail(args))
                                continue;
                            listWrapper.SetRequestData(row);
                            var param = args.type == OptType.Delete ? BuilderParse(listWrapper.ToParamDelete())
                                : args.type == OptType.Update ? BuilderParse(listWrapper.ToParamUpdate())
                                : BuilderParse(listWrapper.ToParamInsert());
                            args.executeValue = param.Execute();
                            rowsAffected += (int)args.executeValue;
                            OnAfterEditDetail(args);
                        }
                    }
                }
                args.executeValue = rowsAffected;
                args.wrapper = formWrapper;
                OnAfterEdit(args);
                // Commit happens only when something changed. With zero rows the edit is rolled
                // back and no message is set.
                if (rowsAffected > 0)
                {
                    db.Commit();
                    Msg.Set(MsgType.Success, APP.MSG_SAVE_SUCCESS);
                }
                else
                {
                    db.Rollback();
                }
            }, e =>
            {
                // Any exception, including one from a hook, rolls back and makes Edit return 0.
                // Logger does not throw it again.
                db.Rollback();
                rowsAffected = 0;
                Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });
            return rowsAffected;
        }

        private static bool IsIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_');
        }

        /// <summary>
        /// 编辑前 (false stops the edit)
        /// </summary>
        protected virtual bool OnBeforEdit(EditEventArgs arg)
        {
            return true;
        }

        /// <summary>
        /// 编辑主表前 (false stops the edit)
        /// </summary>
        protected virtual bool OnBeforEditMaster(EditEventArgs arg)
        {
            return true;
        }

        /// <summary>
        /// 编辑主表后
        /// </summary>
        protected virtual void OnAfterEditMaster(EditEventArgs arg)
        {
        }

        /// <summary>
        /// 编辑明细前 (false skips the row)
        /// </summary>
        protected virtual bool OnBeforEditDetail(EditEventArgs arg)
        {
            return true;
        }

        /// <summary>
        /// 编辑明细后
        /// </summary>
        protected virtual void OnAfterEditDetail(EditEventArgs arg)
        {
        }

        /// <summary>
        /// 编辑后
        /// </summary>
        protected virtual void OnAfterEdit(EditEventArgs arg)
        {
        }

        #endregion

        #region 工具

        /// <summary>
        /// 记录: runs the body; an exception is logged, handed to onError and not thrown on
        /// </summary>
        protected static void Logger(string name, Action body, Action<Exception> onError = null, Action onFinally = null)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                LogUtil.Error(new Exception(name, ex));
                if (onError != null)
                    onError(ex);
            }
            finally
            {
                if (onFinally != null)
                    onFinally();
            }
        }

        /// <summary>
        /// 记录 (instance form)
        /// </summary>
        protected void Logger(string name, Action body, Action<Exception> onError)
        {
            Logger(name, body, onError, null);
        }

        /// <summary>
        /// 新主键: rule "dateplus" = yyyyMMdd and a 4-digit running number, one more than the day's largest in
        /// column field of the entity's table
        /// </summary>
        public string GetNewKey(string field, string rule, int qty)
        {
            // DateTime.Now uses the server's local clock.
            string prefix = DateTime.Now.ToString("yyyyMMdd");
            // Four underscores match exactly four characters, so every match has the same length
            // and MAX compares them correctly as strings.
            string max = db.Sql(string.Format("SELECT MAX({0}) FROM {1} WHERE {0} LIKE @0", field, DefaultTable), prefix + "____").QuerySingle<string>();
            // If the day's largest ends in 0042 and qty is 3, next is 45. A qty below 1 counts as
            // 1.
            int next = (max == null ? 0 : GConvert.To<int>(max.Substring(prefix.Length))) + Math.Max(qty, 1);
            // Numbers past 9999 come out as five digits.
            return prefix + next.ToString("0000");
        }

        /// <summary>
        /// GB2312 一级汉字 (sorted by pinyin) where each initial starts, A … Z (no I, U, V)
        /// </summary>
        private static readonly int[] PinYinStarts = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
        private const string PinYinInitials = "ABCDEFGHJKLMNOPQRSTWXYZ";

        /// <summary>
        /// 拼音首字母 (助记符 ZJF): the upper-case pinyin initial of each common Chinese character (GB2312 level 1),
        /// letters upper-cased, other characters kept
        /// </summary>
        public string ConvertPinYin(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var gb2312 = System.Text.Encoding.GetEncoding(936);
            var sb = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                byte[] bytes = gb2312.GetBytes(c.ToString());
                // Only two-byte GB2312 codes are looked up. One-byte characters give 0.
                int code = bytes.Length == 2 ? bytes[0] * 256 + bytes[1] : 0;
                int index = Array.FindLastIndex(PinYinStarts, start => start <= code);
                // An index of −1, or one past the initials, keeps the character, upper-cased.
                sb.Append(index >= 0 && index < PinYinInitials.Length ? PinYinInitials[index] : char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        #endregion
    }
}
