// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// The ERP's stored procedures, as the stand-in answers them. Both call forms reach them:
//   EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4             positional: call.Arg(2, …) is the third argument
//   CommandType.StoredProcedure with @name parameters named: call.Arg(…, "vSPDM"), output via call.SetOutput("DJ", …)
// An unknown name fails as on SQL Server: "Could not find stored procedure 'X'."
//
// To add a procedure: write a method `private static int Name(ProcedureCall call)` in this file and add one line to
// the registry. Give each argument both its position and its name, e.g. call.Text(0, "ckdm"), so either form works.
// The method runs its own SQL with call.Execute / call.Scalar (T-SQL, rewritten like the app's, on the caller's
// connection and transaction), returns rows with call.ReturnRows(sql, args), and returns the rows affected.

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ErpDb
{
    internal static class Procedures
    {
        /// <summary>
        /// procedure name (without dbo., any case) → its stand-in
        /// </summary>
        private static readonly Dictionary<string, Func<ProcedureCall, int>> registry =
            new Dictionary<string, Func<ProcedureCall, int>>(StringComparer.OrdinalIgnoreCase)
            {
                { "P_ReadTmFromBarCode", ReadTmFromBarCode },
                { "p_GetShangPinPriceInfo_PrineNex", GetShangPinPriceInfo },
                // stock (SPKCB) by a bill's detail lines
                { "P_UPDATESPKC_1", PostStock },                            // 更新商品库存, releasing a delivered notice's reservation
                { "P_UPDATESPKC_2", c => MoveStock(c, "SL1") },             // notices: the reserved quantity (available = SL - SL1)
                { "P_UPDATESPKC_3", c => MoveStock(c, "SL2") },             // a channel transfer's receiving side: in transit (SL2) until received
                // balances (YSYF) of a partner
                { "P_UPDATEYSYF_1", c => MoveBalance(c, "JE") },            // 更新应收应付: the amount owed
                { "P_UPDATEYSYF_2", c => MoveBalance(c, "JE1") },           // 回冲其它科目: the settled amount, not the original value
                { "P_UPDATEYSYF_3", c => MoveBalance(c, null) },            // 借方投入: statistics the stand-in does not keep
                // bills that the app selects by YDJH afterwards
                { "P_CREATESPJHJSD", CreatePurchaseSettlement },           // 进货结算单 JHJSD
                { "P_FTHTOYSTZD", CreateAdjustment },                       // 应付调整单 YFTZD / 应收调整单 YSTZD
                // ERP bookkeeping that the app never reads back (current cost, style stock, acceptance, audit, bank and
                // offset journals): nothing
                { "P_UPDATESPKC_9", Nothing },
                { "P_UPDATEPMKC_1", Nothing },
                { "USP_SPJHD_YS", Nothing },
                { "USP_SPJHD_YS_PM", Nothing },
                { "P_SPTHD_SH", Nothing },
                { "P_SFKMXTOYHZHD", Nothing },
                { "P_UPDATEYFDJLSZ_DJCD", Nothing },
                { "P_UPDATEPMKC_2", Nothing },
                { "P_UPDATEEXCHANGE_1", Nothing },
                { "P_UPDATEEXCHANGE_FI", Nothing },
                { "P_UPDATEDJLSZ_1", Nothing },
                { "P_UPDATEDJLSZ_2", Nothing },
                { "P_UPDATEDJLSZ_3", Nothing },
                // a warehouse move (SPYCD): stock out of the sending and into the receiving warehouse
                { "Pro_UpdateSpKc", UpdateSpKc },
                // the customer's running ledger (客户往来流水账) into the temp table it is given
                { "P_REPTKHWLLSZ_ALL", CustomerLedger },
            };

        /// <summary>
        /// Runs a call: rows affected
        /// </summary>
        public static int Run(ProcedureCall call)
        {
            Func<ProcedureCall, int> procedure;
            if (!registry.TryGetValue(call.Name, out procedure))
                throw new ErpDbException("Could not find stored procedure '" + call.Name + "'.");
            return procedure(call);
        }

        /// <summary>
        /// P_ReadTmFromBarCode @barcode: the barcode's row (Success = 1, SPDM, GG1DM, GG2DM) in the barcode table TMDZB;
        /// no row for an unknown barcode
        /// </summary>
        private static int ReadTmFromBarCode(ProcedureCall call)
        {
            call.ReturnRows("SELECT 1 AS Success, SPDM, GG1DM, GG2DM FROM TMDZB WHERE SPTM = @0", call.Text(0, "barcode"));
            return 0;
        }

        private static int Nothing(ProcedureCall call)
        {
            return 0;
        }

        /// <summary>
        /// The price columns of SHANGPIN by price style number (the clients' order; 3 = BZSJ)
        /// </summary>
        private static readonly string[] PriceColumns = { "BZJJ", "JJ1", "JJ2", "BZSJ", "BZSJ", "SJ1", "SJ2", "SJ3", "SJ4" };

        /// <summary>
        /// p_GetShangPinPriceInfo_PrineNex vSPDM, vJCode, iPriceStyle, fRebate, …, OUTPUT CKJ, DJ: CKJ = the goods' price
        /// for the price style (a number, or a price column's name such as BZSJ); DJ = CKJ × the customer vJCode's
        /// discount (KEHU.ZK), else × fRebate, else CKJ
        /// </summary>
        private static int GetShangPinPriceInfo(ProcedureCall call)
        {
            string style = call.Text(2, "iPriceStyle") ?? "";
            int index;
            string column = int.TryParse(style, out index) ? (index >= 0 && index < PriceColumns.Length ? PriceColumns[index] : "BZSJ")
                : Array.IndexOf(PriceColumns, style.ToUpperInvariant()) >= 0 ? style.ToUpperInvariant() : "BZSJ";
            decimal ckj = Convert.ToDecimal(call.Scalar("SELECT IFNULL(" + column + ", 0) FROM SHANGPIN WHERE SPDM = @0", call.Text(0, "vSPDM")) ?? 0m);
            decimal zk = Convert.ToDecimal(call.Scalar("SELECT IFNULL(ZK, 0) FROM KEHU WHERE KHDM = @0", call.Text(1, "vJCode")) ?? 0m);
            string rebate = call.Text(3, "fRebate");
            if (zk <= 0 && !string.IsNullOrEmpty(rebate))
                zk = call.Number(3, "fRebate");
            call.SetOutput("CKJ", ckj);
            call.SetOutput("DJ", zk > 0 ? ckj * zk : ckj);
            return 0;
        }

        /// <summary>
        /// (@ckdm, @kwdm, @detailTable, @djbh, @sign): adds sign × the bill's quantity per goods, colour and size to the
        /// column of the warehouse's and bin's SPKCB rows (bin '000' when none is given), making the missing rows
        /// </summary>
        private static int MoveStock(ProcedureCall call, string column)
        {
            return MoveStock(call, column, call.Text(0, "ckdm"), call.Text(1, "kwdm"), call.Text(2, "table"), call.Text(3, "djbh"), call.Number(4, "sign"));
        }

        /// <summary>
        /// The notices whose audit reserves stock (P_UPDATESPKC_2 on their lines): wholesale FSEND, distribution PSEND,
        /// transfer DSEND
        /// </summary>
        private static readonly string[] ReservingNotices = { "FSEND", "PSEND", "DSEND" };

        /// <summary>
        /// P_UPDATESPKC_1: MoveStock on SL. A bill that takes stock out (@sign &lt; 0) and was made from a reserved notice
        /// (the header's BYZD3 names an audited FSEND, PSEND or DSEND of the same warehouse) first takes its posted
        /// quantities off that notice's reservation (SL1), each line at most what the notice still holds (SL - SL_2: the
        /// audits add the delivered quantities to the notice after this call)
        /// </summary>
        private static int PostStock(ProcedureCall call)
        {
            string ckdm = call.Text(0, "ckdm"), kwdm = call.Text(1, "kwdm"), table = Name(call.Text(2, "table")), djbh = call.Text(3, "djbh");
            decimal sign = call.Number(4, "sign");
            if (string.IsNullOrEmpty(kwdm))
                kwdm = "000";
            if (sign < 0 && table.EndsWith("MX", StringComparison.OrdinalIgnoreCase))
                foreach (string notice in ReservingNotices)
                {
                    string lines = " FROM " + table + " M, " + table.Substring(0, table.Length - 2) + " H, " + notice + " NH, " + notice + "MX N WHERE M.DJBH = @2 AND H.DJBH = M.DJBH"
                        + " AND NH.DJBH = H.BYZD3 AND ISNULL(NH.YS, '0') = '1' AND NH.DM2 = @0 AND N.DJBH = NH.DJBH AND N.SPDM = M.SPDM AND N.GG1DM = M.GG1DM AND N.GG2DM = M.GG2DM"
                        + " AND M.SPDM = SPKCB.SPDM AND M.GG1DM = SPKCB.GG1DM AND M.GG2DM = SPKCB.GG2DM";
                    call.Execute("UPDATE SPKCB SET SL1 = ISNULL(SL1, 0) - (SELECT SUM(CASE WHEN ISNULL(M.SL, 0) < ISNULL(N.SL, 0) - ISNULL(N.SL_2, 0) THEN ISNULL(M.SL, 0)"
                        + " WHEN ISNULL(N.SL, 0) > ISNULL(N.SL_2, 0) THEN ISNULL(N.SL, 0) - ISNULL(N.SL_2, 0) ELSE 0 END)" + lines + ") WHERE CKDM = @0 AND KWDM = @1 AND EXISTS (SELECT 1"
                        + lines + ")", ckdm, kwdm, djbh);
                }
            return MoveStock(call, "SL", ckdm, kwdm, table, djbh, sign);
        }

        /// <summary>
        /// Pro_UpdateSpKc (0, @out: 1 out / 0 in, @detailTable, @djbh, @ckdm): the bill's lines leave or enter the
        /// warehouse's stock (SPKCB.SL, bin '000'); the first argument (always 0) is unexplained and ignored
        /// </summary>
        private static int UpdateSpKc(ProcedureCall call)
        {
            return MoveStock(call, "SL", call.Text(4, "ckdm"), "000", call.Text(2, "table"), call.Text(3, "djbh"), call.Number(1, "out") == 1 ? -1 : 1);
        }

        private static int MoveStock(ProcedureCall call, string column, string ckdm, string kwdm, string table, string djbh, decimal sign)
        {
            table = Name(table);
            if (string.IsNullOrEmpty(kwdm))
                kwdm = "000";
            string line = "M.DJBH = @2 AND M.SPDM = SPKCB.SPDM AND M.GG1DM = SPKCB.GG1DM AND M.GG2DM = SPKCB.GG2DM";
            call.Execute("INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1, SL2) SELECT DISTINCT @0, @1, SPDM, GG1DM, GG2DM, 0, 0, 0 FROM "
                + table + " M WHERE DJBH = @2 AND NOT EXISTS (SELECT 1 FROM SPKCB WHERE CKDM = @0 AND KWDM = @1 AND " + line + ")", ckdm, kwdm, djbh);
            return call.Execute("UPDATE SPKCB SET " + column + " = ISNULL(" + column + ", 0) + @3 * (SELECT SUM(ISNULL(M.SL, 0)) FROM " + table + " M WHERE "
                + line + ") WHERE CKDM = @0 AND KWDM = @1 AND EXISTS (SELECT 1 FROM " + table + " M WHERE " + line + ")", ckdm, kwdm, djbh, sign);
        }

        /// <summary>
        /// (@KHDM, @SH, @JEX, @RWRS, @FZXX, @S, @GSDM): adds @JEX to the column of the partner's YSYF row for the kind
        /// (@SH: '1' receivable, '0' payable) and group (@FZXX, '' when none), making the row when it is missing
        /// </summary>
        private static int MoveBalance(ProcedureCall call, string column)
        {
            string dm = call.Text(0, "KHDM"), sflx = call.Text(1, "SH"), fzxx = call.Text(4, "FZXX") ?? "";
            return MoveBalance(call, dm, sflx, fzxx, column, call.Number(2, "JEX"));
        }

        private static int MoveBalance(ProcedureCall call, string dm, string sflx, string fzxx, string column, decimal amount)
        {
            call.Execute("INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) SELECT @0, @1, @2, 0, 0 WHERE NOT EXISTS (SELECT 1 FROM YSYF WHERE DM = @0 AND SFLX = @1 AND FZXX = @2)",
                dm, sflx, fzxx);
            if (column == null)
                return 0;
            return call.Execute("UPDATE YSYF SET " + column + " = ISNULL(" + column + ", 0) + @3 WHERE DM = @0 AND SFLX = @1 AND FZXX = @2", dm, sflx, fzxx, amount);
        }

        /// <summary>
        /// (@djbh, @billType 'SPJHD'/'SPTHD', @date, @user, …): the purchase settlement JHJSD 'JS' + @djbh of the bill's
        /// amount (negative for the return SPTHD), with YDJH = @djbh
        /// </summary>
        private static int CreatePurchaseSettlement(ProcedureCall call)
        {
            string djbh = call.Text(0, "djbh"), table = Name(call.Text(1, "billType"));
            decimal sign = table.Equals("SPTHD", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
            return call.Execute("INSERT INTO JHJSD (DJBH, RQ, YDJH, JE, JE_1, JZ, JS, BZ) SELECT @1, @2, DJBH, @3 * ISNULL(JE, 0), 0, '0', '0', '' FROM "
                + table + " WHERE DJBH = @0", djbh, "JS" + djbh, call.Text(2, "date"), sign);
        }

        /// <summary>
        /// (@djbh, @billType, @dm, @amount, @user, @date): the adjustment 'TZ' + @djbh of @amount to @dm (DM1, group
        /// FZXX '') with YDJH = @djbh, a payable adjustment YFTZD for the purchase bills (SPJHD, SPTHD), else a receivable
        /// adjustment YSTZD, posted to the partner's balance (YSYF.JE, group '')
        /// </summary>
        private static int CreateAdjustment(ProcedureCall call)
        {
            string djbh = call.Text(0, "djbh"), billType = call.Text(1, "billType"), dm = call.Text(2, "dm");
            decimal amount = call.Number(3, "amount");
            bool purchase = string.Equals(billType, "SPJHD", StringComparison.OrdinalIgnoreCase) || string.Equals(billType, "SPTHD", StringComparison.OrdinalIgnoreCase);
            int rows = call.Execute("INSERT INTO " + (purchase ? "YFTZD" : "YSTZD") + " (DJBH, RQ, YDJH, DM1, FZXX, JE, JE_1, JS, BZ) VALUES (@0, @1, @2, @3, '', @4, 0, '0', '')",
                "TZ" + djbh, call.Text(5, "date"), djbh, dm, amount);
            MoveBalance(call, dm, purchase ? "0" : "1", "", "JE", amount);
            return rows;
        }

        /// <summary>
        /// (@khdm, @rq_s, @rq_e, 6 report options, @table, '0', @keywords): makes the temp table @table with the
        /// customer's posted (JZ='1') settlements XHJSD (JE_ADD = JE, negative for returns), adjustments YSTZD and sales
        /// costs XHFYD (JE_ADD) and receipts XHSKD (JE_DEC = SKJE, JE_JYSK = the part set against bills) from @rq_s to
        /// @rq_e, in date order, NOID numbering them; ZJE = JE_ADD - JE_DEC, QMJE3 the balance after the row (opening
        /// balance = the same rows before @rq_s). @keywords, when given, is a condition the app builds on the rows
        /// (e.g. (FZXX='01'))
        /// </summary>
        private static int CustomerLedger(ProcedureCall call)
        {
            string khdm = call.Text(0, "khdm"), table = call.Text(9, "table"), keywords = call.Text(11, "keywords");
            if (table == null || !Regex.IsMatch(table, "^##?[A-Za-z0-9_]+$"))
                throw new ErpDbException("Invalid object name '" + table + "'.");
            string and = string.IsNullOrEmpty(keywords) ? "" : " AND " + keywords;
            string rows = "(SELECT 1 AS N, 'XHJSD' AS DJLX, RQ, DJBH, YDJH, '销货结算单' AS SPMC, ISNULL(SL, 0) AS SL, 0 AS JE_DEC, ISNULL(JE, 0) AS JE_ADD, 0 AS JE_JYSK FROM XHJSD WHERE DM1 = @0 AND JZ = '1'" + and
                + " UNION ALL SELECT 2, 'YSTZD', RQ, DJBH, YDJH, '应收调整单', 0, 0, ISNULL(JE, 0), 0 FROM YSTZD WHERE DM1 = @0" + and
                + " UNION ALL SELECT 3, 'XHFYD', RQ, DJBH, YDJH, '销货费用单', 0, 0, ISNULL(JE, 0), 0 FROM XHFYD WHERE DM2 = @0 AND JZ = '1'" + and
                + " UNION ALL SELECT 4, 'XHSKD', RQ, DJBH, YDJH, '销货收款单', 0, ISNULL(SKJE, 0), 0, ISNULL(JE, 0) FROM XHSKD WHERE DM1 = @0 AND JZ = '1'" + and + ") L";
            call.Execute("IF (EXISTS(SELECT TOP 1 1 FROM tempdb.dbo.sysobjects WHERE name='" + table + "')) DROP TABLE " + table);
            call.Execute("CREATE TABLE " + table + " (NOID INTEGER PRIMARY KEY, DJLX TEXT, RQ TEXT, DJBH TEXT, YDJH TEXT, SPMC TEXT, SL REAL, JE_DEC REAL, JE_ADD REAL, JE_JYSK REAL, ZJE REAL, QMJE3 REAL, KHDM TEXT)");
            int count = call.Execute("INSERT INTO " + table + " (DJLX, RQ, DJBH, YDJH, SPMC, SL, JE_DEC, JE_ADD, JE_JYSK, ZJE, KHDM) SELECT DJLX, RQ, DJBH, YDJH, SPMC, SL, JE_DEC, JE_ADD, JE_JYSK, JE_ADD - JE_DEC, @0 FROM "
                + rows + " WHERE RQ >= @1 AND RQ <= @2 ORDER BY RQ, N, DJBH", khdm, call.Text(1, "rq_s"), call.Text(2, "rq_e"));
            call.Execute("UPDATE " + table + " AS T SET QMJE3 = (SELECT ISNULL(SUM(JE_ADD - JE_DEC), 0) FROM " + rows + " WHERE RQ < @1) + (SELECT SUM(ZJE) FROM "
                + table + " P WHERE P.NOID <= T.NOID)", khdm, call.Text(1, "rq_s"));
            return count;
        }

        /// <summary>
        /// A table name given as an argument, refused unless it is a plain name
        /// </summary>
        private static string Name(string table)
        {
            if (table == null || !Regex.IsMatch(table, "^[A-Za-z0-9_]+$"))
                throw new ErpDbException("Invalid object name '" + table + "'.");
            return table;
        }
    }
}
