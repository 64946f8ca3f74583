/*
 * Builds a comma-separated summary of a bill's collection accounts and amounts. The requested
 * table name is inserted into an XML query template, which is loaded into the request and run as a
 * dynamic list query. Each returned row becomes an account-name:amount pair in the output string.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Data;
using Grady.Pay;
using Grady.Utils;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using ThoughtWorks.QRCode.Codec;
namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        #region 私有方法

        /// <summary>
        /// 获取账单收款账户默认信息
        /// </summary>
        private string GetSKInfo(RequestWrapper request)
        {
            // The template orders rows by SK.MXBH by default and filters on SK.djbh by equality;
            // {0} becomes the upper-cased table prefix.
            string settingXml = @"<settings defaultOrderBy='SK.MXBH'>
                                <select>
                                    YHZH.ZHMC,SK.SKJE
                                </select>
                                <from>
                                    {0}_SK AS SK
                                    INNER JOIN dbo.YHZH ON SK.SKZH = YHZH.ZHDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='SK.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            string table = request["table"].ToUpper();
            // The name is spliced into the FROM clause as {0}_SK, so only word characters are
            // accepted, and anything else returns an empty string.
            if (!Regex.IsMatch(table, @"^\w+$"))
            {
                return string.Empty;
            }
            settingXml = string.Format(settingXml, table);
            request.LoadSettingXmlString(settingXml);

            var query = request.ToParamQuery();
            var tempService = new ServiceBase<ModelBase>();
            var list = tempService.GetDynamicList(query);

            string skInfo = string.Empty;
            foreach (dynamic item in list)
            {
                // A comma is added before every pair except the first, so two rows give
                // "name1:amount1,name2:amount2" and no rows give an empty string.
                if (!string.IsNullOrEmpty(skInfo))
                {
                    skInfo += ",";
                }
                skInfo += string.Format("{0}:{1}", item.ZHMC, GConvert.ToDecimal(item.SKJE));
            }

            return skInfo;
        }
        #endregion
    }
}
