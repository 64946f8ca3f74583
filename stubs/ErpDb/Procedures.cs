// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// The ERP's stored procedures, as the stand-in answers them (database.md section 2). Both call forms reach them:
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
                // see database.md section 2 for the list
                { "P_ReadTmFromBarCode", ReadTmFromBarCode },
                { "p_GetShangPinPriceInfo_PrineNex", GetShangPinPriceInfo },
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

        // e.g.
        // private static int UpdateStock(ProcedureCall call)
        // {
        //     string ckdm = call.Text(0, "ckdm"), kwdm = call.Text(1, "kwdm"), table = call.Text(2, "table"), djbh = call.Text(3, "djbh");
        //     decimal sign = call.Number(4, "sign");
        //     return call.Execute("UPDATE SPKCB SET SL = SL + @0 … WHERE …", sign, …);
        // }
    }
}
