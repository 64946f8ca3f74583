/*
 * Serves customer records over Web API. Get returns a filtered, paged customer list with names
 * joined in from the channel, category, area, staff and warehouse tables. GetDifference returns
 * the customers changed after a given timestamp, and Edit forwards a posted body to KeHuService.
 * Each query method loads an XML setting string into the RequestWrapper, builds a ParamQuery from
 * it and passes that query to KeHuService.GetDynamicListWithPaging. Get calls CheckArgumentForGet
 * first, because the conditions it adds later read the same request values that the check
 * requires.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace API.Web.Controllers
{
    public class KeHuApiController : ApiController
    {
        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic Get(RequestWrapper request)
        {
            // When a parameter is missing, the tuple's message becomes the error text and no query
            // is run.
            var checkArgs = CheckArgumentForGet(request);
            if (!checkArgs.Item1)
            {
                return GenRet.Error(checkArgs.Item2, "");
            }

            // The inner joins drop customers whose channel, category or area code has no matching
            // row. The left joins keep customers that have no staff member, parent channel (BYZD4)
            // or warehouse, and leave those names null. In the where block, customerextend is
            // matched against code, name, ZJF and mobile together, ygdm by equality, and dz with
            // like.
            var setting = @"<settings defaultOrderBy='KeHu.BYZD25 Desc'>
                            <select>
                                KeHu.KHDM,KeHu.KHMC,KeHu.ZJF,KeHu.XZDM,KeHu.LBDM,KHLB.LBMC,KeHu.QDDM,QuDao.QDMC,KeHu.QYDM,QuYu.QYMC,KeHu.YGDM,YUANGONG.YGMC,
                                KeHu.BYZD4,SJQD.QDMC AS ZDQDMC,KeHu.CKDM,SJCK.CKMC AS ZDCKMC,KeHu.JGSD,KeHu.ZK,
                                KeHu.BYZD1,KeHu.BYZD2,KeHu.BYZD3,KeHu.BYZD6,KeHu.BYZD16,
                                KeHu.DH2,KeHu.TZSY,
                                KeHu.LXR,KeHu.SJ,KeHu.DZ,KeHu.DH1,
                                KeHu.BYZD22,KeHu.BYZD25,KeHu.BYZD31,KeHu.BYZD32,
                                KeHu.BZ
                            </select>
                            <from>
                                KeHu 
                                inner join QuDao on KeHu.QDDM = QuDao.QDDM 
                                inner join KHLB on KeHu.LBDM = KHLB.LBDM 
                                inner join QuYu on KeHu.QYDM = QuYu.QYDM 
                                left join YUANGONG on KeHu.YGDM = YUANGONG.YGDM 
                                left join QuDao AS SJQD on KeHu.BYZD4 = SJQD.QDDM 
                                left join CangKu AS SJCK on KeHu.CKDM = SJCK.CKDM  
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='customerextend' cp='extendmullike' extend='KeHu.KHDM,KeHu.KHMC,KeHu.ZJF,KeHu.SJ'></field>
                                <field name='KeHu.ygdm' cp='equal'></field>
                                <field name='KeHu.dz' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);
            var paramQuery = request.ToParamQuery();

            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                // CheckArgumentForGet has already required qddm, so every successful call is
                // limited to one channel code.
                paramQuery.AndWhere("KeHu.QDDM", request["qddm"]);
            }

            // Only the value "0" narrows the list, and allareas=1 leaves all areas visible. With
            // "0", a customer is kept only when USERQY links the caller's usercode to that
            // customer's area.
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                // Single quotes in usercode are doubled, so ab'c becomes ab''c and stays inside
                // the SQL string literal.
                paramQuery.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' and USERQY.QYDM=KeHu.QYDM)", request["usercode"].Replace("'", "''")));
            }
            // The same rule applies per customer through USERKH. When both flags are "0", both
            // Exists conditions apply, so a customer must match an area link and a customer link.
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                paramQuery.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=KeHu.KHDM)", request["usercode"].Replace("'", "''")));
            }

            var keHuService = new KeHuService();
            var data = keHuService.GetDynamicListWithPaging(paramQuery);

            return GenRet.Success("客户档案", data);
        }

        /// <summary>
        /// 获取客户差异信息.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDifference(RequestWrapper request)
        {
            // Rows are returned when LastChanged, read as a bigint, is greater than the
            // lasttimestamp request value, and the ascending order puts the highest LastTimeStamp
            // last on each page. IsNull gives '' for text fields and '0' for MWCLFS, MWCLJD and
            // TZSY. MRFHCK comes through a left join, so customers without a KHATTACH row still
            // appear with ''.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                A.KHDM,A.KHMC,A.ZJF,A.XZDM,
                                A.QYDM,A.QDDM,A.CKDM,A.YGDM,A.JGSD,A.ZK,
                                Isnull(B.BYZD6,'') AS MRFHCK,
                                IsNull(A.BYZD1,'') AS BYZD1,IsNull(A.BYZD4,'') AS BYZD4,
                                Isnull(A.BYZD6,'0') AS MWCLFS,Isnull(A.BYZD16,'0') AS MWCLJD,
                                Isnull(A.SJ,'') AS SJ,Isnull(A.DH1,'') AS DH1,Isnull(A.DZ,'') AS DZ,Isnull(A.TZSY,'0') as TZSY,
                                CAST(A.LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                KeHu A 
                                Left Join KHATTACH B ON B.KHDM = A.KHDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";

            //构建出paramquery                        
            request.LoadSettingXmlString(setting);
            var paramQuery = request.ToParamQuery();
            var keHuService = new KeHuService();
            var data = keHuService.GetDynamicListWithPaging(paramQuery);

            return GenRet.Success("客户差异下载", data);
        }

        /// <summary>
        /// 编辑客户信息。
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public dynamic Edit(dynamic request)
        {
            var keHuService = new KeHuService();
            

            // The dynamic body goes to KeHuService.Edit as it is, and that result is returned
            // without a GenRet wrapper.
            var result = keHuService.Edit(request);


            return result;
        }

        /// <summary>
        /// 对查询参数进行检查（Get请求）.
        /// </summary>
        /// <param name="request">请求Wrapper</param>
        /// <returns>返回是否成功与相关信息.</returns>
        public Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            // Parameters are checked in this order, and only the first missing one is reported. An
            // empty string counts as missing.
            var qddm = request["qddm"];
            var allareas = request["allareas"];
            var allcustomers = request["allcustomers"];
            var usercode = request["usercode"];
            if (string.IsNullOrEmpty(qddm))
            {
                return Tuple.Create(false, "对不起,缺少参数qddm");
            }
            if(string.IsNullOrEmpty(allareas))
            {
                return Tuple.Create(false, "对不起,缺少参数allareas");
            }
            if(string.IsNullOrEmpty(allcustomers))
            {
                return Tuple.Create(false, "对不起,缺少参数allcustomers");
            }
            if(string.IsNullOrEmpty(usercode))
            {
                return Tuple.Create(false, "对不起,缺少参数usercode");
            }
            return Tuple.Create(true, "");
        }
    }
}
