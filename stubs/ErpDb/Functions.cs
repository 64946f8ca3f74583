// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// The ERP's functions that the app calls, as SQLite text put in place of the call by the rewriter (SqlRewriter's
// InlineFunctions): name(arg, …) → the text that the entry below makes from the arguments' (already rewritten) SQL.
// A table-valued function gives a subquery in parentheses; the alias after the call stays.

using System;
using System.Collections.Generic;

namespace ErpDb
{
    internal static class Functions
    {
        /// <summary>
        /// name (without dbo., any case) → SQLite text made from the argument texts
        /// </summary>
        private static readonly Dictionary<string, Func<string[], string>> registry =
            new Dictionary<string, Func<string[], string>>(StringComparer.OrdinalIgnoreCase)
            {
                // dbo.fun_GetCommodityStocks(@ckdm, '000', @spdm, '1') SPKCB: the stock rows (GG1DM, GG2DM, SL, SL1 …) of one
                // warehouse, bin and goods; the 4th argument ('1') is unexplained and ignored.
                { "fun_GetCommodityStocks", a => string.Format("(SELECT * FROM SPKCB WHERE CKDM = {0} AND KWDM = {1} AND SPDM = {2})", Arg(a, 0), Arg(a, 1), Arg(a, 2)) },

                // dbo.getshangpincolorsizeexists(@spdm, @gg1, @gg2): how many bill lines hold the goods in this colour and size
                // (> 0: in use); dbo.getcolorexists(@spdm, @gg1), dbo.getsizeexists(@spdm, @gg2): the same per colour or size
                { "getshangpincolorsizeexists", a => Used(string.Format("SPDM = {0} AND GG1DM = {1} AND GG2DM = {2}", Arg(a, 0), Arg(a, 1), Arg(a, 2))) },
                { "getcolorexists", a => Used(string.Format("SPDM = {0} AND GG1DM = {1}", Arg(a, 0), Arg(a, 1))) },
                { "getsizeexists", a => Used(string.Format("SPDM = {0} AND GG2DM = {1}", Arg(a, 0), Arg(a, 1))) },
            };

        /// <summary>
        /// The bill detail tables whose lines hold goods, colour and size
        /// </summary>
        private static readonly string[] BillLines =
        {
            "DBJRDMX", "DLSHDMX", "DSENDMX", "DTSNDMX", "DTSQDMX", "FSENDMX", "FTSNDMX", "FTSQDMX", "JORDERMX", "JSENDMX", "JTSNDMX",
            "JTSQDMX", "PFJRDMX", "PFTHDMX", "PFXHDMX", "PHJRDMX", "PSENDMX", "PTSNDMX", "PTSQDMX", "QDDBDMX", "QDTHDMX", "SDPHDMX",
            "SDTHDMX", "SPJHDMX", "SPTHDMX", "SPYCDMX"
        };

        /// <summary>
        /// A scalar subquery: the number of bill lines that meet the condition
        /// </summary>
        private static string Used(string condition)
        {
            return "(SELECT COUNT(*) FROM (" + string.Join(" UNION ALL ", Array.ConvertAll(BillLines, t => "SELECT SPDM, GG1DM, GG2DM FROM " + t))
                + ") AS BILLLINES WHERE " + condition + ")";
        }

        /// <summary>
        /// The SQLite text for a call of a known function
        /// </summary>
        public static bool TryExpand(string name, string[] args, out string sql)
        {
            Func<string[], string> expand;
            sql = registry.TryGetValue(name, out expand) ? expand(args) : null;
            return sql != null;
        }

        private static string Arg(string[] args, int index)
        {
            if (index >= args.Length)
                throw new NotSupportedException("ErpDb: a function call has too few arguments (" + args.Length + ").");
            return args[index];
        }
    }
}
