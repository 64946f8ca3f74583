/*
 * Routes a request for bill information to a handler chosen by table name. GetBillInfo reads the
 * table name and the numeric bill type from the request, matches the name against a fixed set of
 * table keys, and calls the handler paired with that key. A bill type of 0 calls the key's own
 * handler. Any other value first overwrites the request's table entry with a paired table name and
 * then calls that table's handler, so the handler reads the name of the table it serves. The
 * request object passes straight to the handler and may be changed on the way.
 */
using Grady.Core;
using Grady.Utils;
using System;
using System.Web.Http;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        #region 单据
        /// <summary>
        /// 获得单据信息(要货单)
        /// </summary>
        public Object GetBillInfo(RequestWrapper request)
        {
            // The value is used through an instance Equals call, so a table entry is expected to
            // be present. Matching is case-sensitive, so "PFXHD" matches none of the lowercase
            // keys below and falls through to the null return.
            String table = request["table"];
            // Only 0 is tested below, so every other value, for example 1, 2 or -1, takes the
            // alternate branch of the matched table.
            Int32 billType = GConvert.To<Int32>(request["billtype"]);//0加工计划需求单 1加工调整单

            if (table.Equals("pfxhd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForPFXHD(request);
                }
                else
                {
                    // The table entry is overwritten before the call, so the caller's request
                    // object still holds "pfthd" after this returns. The same rewrite-then-call
                    // step repeats for each key below except the last.
                    request["table"] = "pfthd";
                    return GetBillInfoForPFTHD(request);
                }
            }
            else if (table.Equals("spjhd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForSPJHD(request);
                }
                else
                {
                    request["table"] = "spthd";
                    return GetBillInfoForSPTHD(request);
                }
            }
            else if (table.Equals("jsend"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForJSEND(request);
                }
                else
                {
                    request["table"] = "jtsnd";
                    return GetBillInfoForJTSND(request);
                }
            }
            else if (table.Equals("jorder"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForJORDER(request);
                }
                else
                {
                    request["table"] = "jtsqd";
                    return GetBillInfoForJTSQD(request);
                }
            }
            else if (table.Equals("qddbd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForQDDBD(request);
                }
                else
                {
                    request["table"] = "qdthd";
                    return GetBillInfoForQDTHD(request);
                }
            }
            else if (table.Equals("dsend"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForDSEND(request);
                }
                else
                {
                    request["table"] = "dtsnd";
                    return GetBillInfoForDTSND(request);
                }
            }
            else if (table.Equals("dbjrd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForDBJRD(request);
                }
                else
                {
                    // From here on the rewritten names are uppercase, unlike the lowercase ones
                    // above. The stored string is exactly what the handler will read.
                    request["table"] = "DTSQD";
                    return GetBillInfoForDTSQD(request);
                }
            }
            else if (table.Equals("sdphd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForSDPHD(request);
                }
                else
                {
                    request["table"] = "SDTHD";
                    return GetBillInfoForSDTHD(request);
                }
            }
            else if (table.Equals("psend"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForPSEND(request);
                }
                else
                {
                    request["table"] = "PTSND";
                    return GetBillInfoForPTSND(request);
                }
            }
            else if (table.Equals("phjrd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForPHJRD(request);
                }
                else
                {
                    request["table"] = "PTSQD";
                    return GetBillInfoForPTSQD(request);
                }
            }
            else if (table.Equals("fsend"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForFSEND(request);
                }
                else
                {
                    request["table"] = "FTSND";
                    return GetBillInfoForFTSND(request);
                }
            }
            else if (table.Equals("pfjrd"))
            {
                if (billType == 0)
                {
                    return GetBillInfoForPFJRD(request);
                }
                else
                {
                    request["table"] = "FTSQD";
                    return GetBillInfoForFTSQD(request);
                }
            }
            else if (table.Equals("spycd"))
            {
                // This key has no rewrite: both bill types leave "spycd" in the request, and only
                // the handler differs.
                return billType == 0 ? GetBillInfoForSPYCD(request) : GetBillInfoForSPYRD(request);
            }
            // A table name not listed above returns null rather than raising an error.
            return null;
        }
        #endregion
    }
}
