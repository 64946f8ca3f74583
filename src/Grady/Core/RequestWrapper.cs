/*
 * Collects one request's values, from single keys or a JSON object's properties, in a
 * case-insensitive map plus a list that keeps the order in which keys were first set. It also
 * reads a settings XML with regular expressions into a select list, from/table, default order,
 * ignored columns and where fields. ToParamQuery, ToParamInsert, ToParamUpdate and ToParamDelete
 * combine the two: each where field looks up its variable among the current values and becomes an
 * SQL condition text, with literals built by SqlValue. Each conversion reads whatever settings and
 * data the wrapper holds when it is called, so load the settings and set the data first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Grady.Core
{
    /// <summary>
    /// 请求数据包装: the values of one request (query string or JSON row, keys case-insensitive)
    /// and the settings XML that turns them into SQL.
    /// </summary>
    public class RequestWrapper
    {
        /// <summary>
        /// Lookups ignore case, so "Name" and "name" are one entry; the spelling used first is the
        /// one kept in keys and used as the column name.
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each key of values exactly once, in first-set order, which becomes the column
        /// order of inserts and updates.
        /// </summary>
        private readonly List<string> keys = new List<string>();
        /// <summary>
        /// Until LoadSettingXmlString runs, the settings select "*" and have no table, no ignored
        /// columns and no where fields.
        /// </summary>
        private SettingXml settings = new SettingXml();

        /// <summary>
        /// 新实例
        /// </summary>
        public static RequestWrapper Instance()
        {
            return new RequestWrapper();
        }

        /// <summary>
        /// 请求值; a missing key reads as null
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                // The null check comes first because a Dictionary throws on a null key; a null
                // name therefore reads as a missing key.
                return name != null && values.TryGetValue(name, out value) ? value : null;
            }
            set { SetRequestData(name, value); }
        }

        /// <summary>
        /// The keys in the order they were set
        /// </summary>
        public IEnumerable<string> Keys
        {
            get { return keys; }
        }

        /// <summary>
        /// 设置一个请求值 (adds or replaces one key, keeps the others)
        /// </summary>
        public RequestWrapper SetRequestData(string name, string value)
        {
            // ContainsKey uses the case-insensitive comparer, so setting "ID" after "id" replaces
            // the value without adding a second entry to keys.
            if (!values.ContainsKey(name))
                keys.Add(name);
            values[name] = value;
            return this;
        }

        /// <summary>
        /// 设置请求值: the properties of a JSON object replace the wrapper's values
        /// </summary>
        public RequestWrapper SetRequestData(JToken data)
        {
            // Clearing happens before the type check, so an array, a plain value or a null token
            // leaves the wrapper empty.
            values.Clear();
            keys.Clear();
            var obj = data as JObject;
            if (obj == null)
                return this;
            foreach (var property in obj.Properties())
                SetRequestData(property.Name, TokenToString(property.Value));
            return this;
        }

        /// <summary>
        /// 加载配置XML (replaces the settings)
        /// </summary>
        public RequestWrapper LoadSettingXmlString(string xml)
        {
            settings = SettingXml.Parse(xml);
            return this;
        }

        /// <summary>
        /// 转换为查询: select / from (or table) / where fields / defaultOrderBy, paging keys page and rows
        /// </summary>
        public ParamQuery ToParamQuery()
        {
            // FROM is taken from the from element, else the table element, else an empty string.
            var pq = ParamQuery.Instance().Select(settings.Select).From(settings.From ?? settings.Table ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(settings.OrderBy))
                pq.OrderBy(settings.OrderBy);
            // defaultIgnoreEmpty decides whether blank variables drop their condition. Each lambda
            // ignores its argument and returns the condition text that was already built.
            foreach (var condition in BuildConditions(settings.IgnoreEmpty))
                pq.AndWhere("", "", data => condition);
            int page, rows;
            // Paging needs both values to parse as positive integers: page=2 with rows=20 pages
            // the query, while page=0 or rows="abc" leaves it unpaged.
            if (int.TryParse(this["page"], out page) && int.TryParse(this["rows"], out rows) && page > 0 && rows > 0)
                pq.Paging(page, rows);
            return pq;
        }

        /// <summary>
        /// 转换为新增: every value except the ignored columns
        /// </summary>
        public ParamInsert ToParamInsert()
        {
            // Key fields are not excluded here, so they are inserted like any other posted value.
            var pi = ParamInsert.Instance().Insert(settings.Table);
            foreach (var key in DataColumns())
                pi.Column(key, values[key]);
            return pi;
        }

        /// <summary>
        /// 转换为更新: every value except the ignored columns and the key fields, where the key fields
        /// </summary>
        public ParamUpdate ToParamUpdate()
        {
            var pu = ParamUpdate.Instance().Update(settings.Table);
            // The where fields' trimmed names, compared without case, are kept out of SET. For
            // example, field name "Id" keeps the posted "id" out of SET and leaves it only in the
            // WHERE.
            var keyNames = new HashSet<string>(settings.Fields.Select(f => f.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (var key in DataColumns().Where(k => !keyNames.Contains(k)))
                pu.Column(key, values[key]);
            // Passing false yields a condition for every field even when its value is missing; a
            // missing id becomes Id = ''.
            foreach (var condition in BuildConditions(false))
                pu.AndWhere(condition);
            return pu;
        }

        /// <summary>
        /// 转换为删除: where the key fields
        /// </summary>
        public ParamDelete ToParamDelete()
        {
            var pd = ParamDelete.Instance().From(settings.Table);
            foreach (var condition in BuildConditions(false))
                pd.AndWhere(condition);
            return pd;
        }

        private IEnumerable<string> DataColumns()
        {
            // The ignore list comes from the columns element's ignore attribute and is matched
            // without case.
            return keys.Where(k => !settings.IgnoreColumns.Contains(k));
        }

        /// <summary>
        /// One condition per where field; an empty value gives none when ignoreEmpty (queries), while an update or
        /// delete always takes every key field
        /// </summary>
        private IEnumerable<string> BuildConditions(bool ignoreEmpty)
        {
            foreach (var field in settings.Fields)
            {
                string value = this[field.Variable];
                if (string.IsNullOrEmpty(value) && ignoreEmpty)
                    continue;
                // A missing value becomes an empty string, so a "like" field then yields LIKE
                // '%%'.
                yield return field.ToCondition(value ?? string.Empty);
            }
        }

        /// <summary>
        /// A date at midnight prints as yyyy-MM-dd and any other date also gets HH:mm:ss. Other
        /// scalars are converted with the invariant culture, so 1.5 keeps its dot. Objects and
        /// arrays become compact JSON.
        /// </summary>
        internal static string TokenToString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;
            if (token.Type == JTokenType.Date)
            {
                var date = token.Value<DateTime>();
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (token is JValue)
                return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The parsed settings XML
        /// </summary>
        private class SettingXml
        {
            public string Select = "*";
            public string From;
            public string Table;
            public string OrderBy;
            public bool IgnoreEmpty;
            public HashSet<string> IgnoreColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<SettingField> Fields = new List<SettingField>();

            /// <summary>
            /// Singleline lets "." in element contents span line breaks; IgnoreCase accepts tags
            /// and attribute names in any case.
            /// </summary>
            private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

            public static SettingXml Parse(string xml)
            {
                var s = new SettingXml();
                xml = xml ?? string.Empty;
                // Match returns null when there is no settings tag, and Attribute passes that null
                // through, so OrderBy stays null.
                s.OrderBy = Attribute(Match(xml, @"<settings\b([^>]*)>"), "defaultOrderBy");
                string select = Element(xml, "select");
                if (select != null)
                    s.Select = select;
                s.From = Element(xml, "from");
                // An empty from element counts as absent, so the table element is used instead.
                if (s.From != null && s.From.Length == 0)
                    s.From = null;
                s.Table = Element(xml, "table");
                // The ignore value is split on commas and trimmed: ignore="a, b" ignores columns a
                // and b.
                string ignore = Attribute(Match(xml, @"<columns\b([^>]*)>"), "ignore");
                if (ignore != null)
                    foreach (var c in ignore.Split(','))
                        s.IgnoreColumns.Add(c.Trim());
                // Only the text "true", in any case, turns this on; a missing attribute or any
                // other value leaves it off.
                s.IgnoreEmpty = string.Equals(Attribute(Match(xml, @"<where\b([^>]*)>"), "defaultIgnoreEmpty"), "true", StringComparison.OrdinalIgnoreCase);
                // This matches every field tag in the document, whether it is self-closing or not.
                // The lazy group leaves out a trailing "/".
                foreach (System.Text.RegularExpressions.Match m in Regex.Matches(xml, @"<field\b([^>]*?)/?>", Options))
                {
                    string name = Attribute(m.Groups[1].Value, "name");
                    // A field without a name attribute is skipped.
                    if (name == null)
                        continue;
                    string variable = Attribute(m.Groups[1].Value, "variable");
                    if (string.IsNullOrWhiteSpace(variable))
                        variable = name.Substring(name.LastIndexOf('.') + 1).Trim();
                    // Cp is trimmed and lower-cased here so ToCondition's switch matches it. When
                    // it is absent it is "equal", which falls to the default case.
                    s.Fields.Add(new SettingField
                    {
                        Name = name,
                        Cp = (Attribute(m.Groups[1].Value, "cp") ?? "equal").Trim().ToLowerInvariant(),
                        Variable = variable.Trim(),
                        Extend = Attribute(m.Groups[1].Value, "extend")
                    });
                }
                return s;
            }

            private static string Match(string xml, string pattern)
            {
                var m = Regex.Match(xml, pattern, Options);
                // Group 1 is the raw attribute text between the tag name and ">".
                return m.Success ? m.Groups[1].Value : null;
            }

            private static string Element(string xml, string name)
            {
                // Only the first element of that name counts. The lazy group ends at its first
                // closing tag, and the contents are trimmed and then entity-decoded.
                var m = Regex.Match(xml, "<" + name + @"\s*>(.*?)</" + name + @"\s*>", Options);
                return m.Success ? Decode(m.Groups[1].Value.Trim()) : null;
            }

            private static string Attribute(string attributes, string name)
            {
                if (attributes == null)
                    return null;
                var m = Regex.Match(attributes, @"\b" + name + @"\s*=\s*(?:'([^']*)'|""([^""]*)"")", Options);
                if (!m.Success)
                    return null;
                // Group 1 holds a single-quoted value and group 2 a double-quoted one.
                return Decode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            }

            private static string Decode(string text)
            {
                // &amp; is replaced last, so "&amp;lt;" decodes to "&lt;" and not to "<".
                return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
            }
        }

        /// <summary>
        /// One &lt;field&gt; of the where block
        /// </summary>
        private class SettingField
        {
            public string Name;
            public string Cp;
            public string Variable;
            public string Extend;

            public string ToCondition(string value)
            {
                string column = Name.Trim();
                switch (Cp)
                {
                    case "like":
                        return string.Format("{0} LIKE {1}", column, SqlValue.Quote("%" + value + "%"));
                    case "mullike":
                    case "extendmullike":
                        // The extend attribute lists the columns to search, or else the field's
                        // own column is used. extend="A, B" with value x gives (A LIKE '%x%' OR B
                        // LIKE '%x%'), and blank entries are dropped.
                        var columns = (Extend ?? column).Split(',').Select(c => c.Trim()).Where(c => c.Length > 0);
                        return "(" + string.Join(" OR ", columns.Select(c => string.Format("{0} LIKE {1}", c, SqlValue.Quote("%" + value + "%")))) + ")";
                    case "daterange":
                        // The value "a到b" gives >= 'a' AND <= 'b'. A value without the separator
                        // uses itself as both bounds.
                        var range = value.Split('到');
                        string from = range[0].Trim();
                        string to = range.Length > 1 ? range[1].Trim() : from;
                        return string.Format("({0} >= {1} AND {0} <= {2})", column, SqlValue.Quote(from), SqlValue.Quote(to));
                    case "greaterequal":
                        // Number leaves a numeric value unquoted and quotes anything else.
                        return string.Format("{0} >= {1}", column, SqlValue.Number(value));
                    case "greaterofnumber":
                        return string.Format("{0} > {1}", column, SqlValue.Number(value));
                    case "lessequal":
                        return string.Format("{0} <= {1}", column, SqlValue.Quote(value));
                    case "numberequal":
                        return string.Format("{0} = {1}", column, SqlValue.Number(value));
                    case "in":
                        // Each comma-separated item is trimmed and quoted: "1, 2" gives IN
                        // ('1','2').
                        return string.Format("{0} IN ({1})", column, string.Join(",", value.Split(',').Select(v => SqlValue.Quote(v.Trim()))));
                    default:
                        return string.Format("{0} = {1}", column, SqlValue.Quote(value));
                }
            }
        }
    }

    /// <summary>
    /// SQL literals for the conditions that the framework composes (quotes doubled, numbers checked)
    /// </summary>
    internal static class SqlValue
    {
        public static string Quote(string value)
        {
            // Null becomes ''. Doubling quotes turns it's into 'it''s'.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        public static string Number(string value)
        {
            decimal d;
            // Float allows a sign, a decimal point and an exponent, so "1e3" prints as 1000.
            // "12,5" fails to parse and is quoted instead.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d.ToString(CultureInfo.InvariantCulture);
            return Quote(value);
        }

        /// <summary>
        /// A JToken is first turned into text by TokenToString and so ends up quoted even when it
        /// holds a number. Booleans become 1 or 0, the listed numeric types print unquoted in the
        /// invariant culture, and a DateTime is quoted with its seconds.
        /// </summary>
        public static string Literal(object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            var token = value as JToken;
            if (token != null)
                return Literal(RequestWrapper.TokenToString(token));
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is int || value is long || value is short || value is decimal || value is double || value is float || value is byte)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is DateTime)
                return Quote(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
