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
                // none yet: see database.md section 2 for the list, e.g.
                //   { "P_UPDATESPKC_1", UpdateStock },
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

        // e.g.
        // private static int UpdateStock(ProcedureCall call)
        // {
        //     string ckdm = call.Text(0, "ckdm"), kwdm = call.Text(1, "kwdm"), table = call.Text(2, "table"), djbh = call.Text(3, "djbh");
        //     decimal sign = call.Number(4, "sign");
        //     return call.Execute("UPDATE SPKCB SET SL = SL + @0 … WHERE …", sign, …);
        // }
    }
}
