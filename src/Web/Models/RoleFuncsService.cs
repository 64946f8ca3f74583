/*
 * Turns a user's group permission strings into on/off flags and into a list of enabled functions.
 * Every lookup goes through GetByUserCode, which finds the user's group and reads the string
 * stored for a pair of codes, and CheckEnable, which reads one character of that string as a 0 or
 * 1 flag. SetPricePrivilege and SetUserRight collect these flags as int properties on dynamic
 * objects. GetFunctionRight turns position 0 of selected pairs into Function entries with fixed
 * codes. Each pair costs one query, several flags can share it, and nothing is cached between
 * calls.
 */
using System.Collections.Generic;
using Grady.Data;
using System.Dynamic;

namespace API.Web.Models
{
    /// <summary>
    /// Database access comes from the db member of the Grady.Core.ServiceBase&lt;RoleFuncs&gt;
    /// base, and every query in this class runs through it.
    /// </summary>
    public class RoleFuncsService : Grady.Core.ServiceBase<RoleFuncs>
    {
        /// <summary>
        /// Builds one ExpandoObject of price-related flags for the user, issuing one query per pair
        /// of codes. Position 4 of each string goes into a BrowseMoneyFor property, position 0 into
        /// BrowseFor and position 1 into EditFor. Pairs whose second code is 7 or 9 feed only
        /// position 4, into an EditMoneyFor property. Every property ends up as the int 0 or 1, and
        /// a pair with no stored string gets 0 for all of its properties.
        /// </summary>
        public dynamic SetPricePrivilege(string userCode)
        {
            // Properties come into being only when assigned, so the assignments below are the only
            // list of flag names; reading a name that was never assigned fails at run time with a
            // binder error, not at compile time.
            dynamic privilege = new ExpandoObject();
            //进货订单
            var strPricePrivilege = GetByUserCode("2", "1", userCode);
            privilege.BrowseMoneyForJORDER = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForJORDER = CheckEnable(strPricePrivilege, 0);
            privilege.EditForJORDER = CheckEnable(strPricePrivilege, 1);
            //进货退订
            strPricePrivilege = GetByUserCode("2", "4", userCode);
            privilege.BrowseMoneyForJTSQD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForJTSQD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForJTSQD = CheckEnable(strPricePrivilege, 1);
            // Adds BindGHSForJORDER and BindGHSForJTSQD to the same instance and returns it, so
            // the flags already set stay in place; its value comes from a separate ZXMAIN query,
            // not from the user's permission strings.
            privilege = this.BindGHSForShangpin(privilege);
            //进货送货单
            strPricePrivilege = GetByUserCode("2", "2", userCode);
            privilege.BrowseMoneyForJSEND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForJSEND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForJSEND = CheckEnable(strPricePrivilege, 1);
            //进货退送
            strPricePrivilege = GetByUserCode("2", "5", userCode);
            privilege.BrowseMoneyForJTSND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForJTSND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForJTSND = CheckEnable(strPricePrivilege, 1);
            //采购合单
            strPricePrivilege = GetByUserCode("2", "3", userCode);
            privilege.BrowseMoneyForSPJHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForSPJHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForSPJHD = CheckEnable(strPricePrivilege, 1);
            //进货退货单
            strPricePrivilege = GetByUserCode("2", "6", userCode);
            privilege.BrowseMoneyForSPTHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForSPTHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForSPTHD = CheckEnable(strPricePrivilege, 1);
            //成本修改
            strPricePrivilege = GetByUserCode("2", "7", userCode);
            // Only position 4 is read here: a string whose fifth character is 1 sets
            // EditMoneyForSPJHD to 1, while the Browse and Edit flags for SPJHD come from the
            // separate pair 2,3 above.
            privilege.EditMoneyForSPJHD = CheckEnable(strPricePrivilege, 4);
            //订单修改
            strPricePrivilege = GetByUserCode("3", "1", userCode);
            privilege.BrowseMoneyForDBJRD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForDBJRD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForDBJRD = CheckEnable(strPricePrivilege, 1);
            //订单退订
            strPricePrivilege = GetByUserCode("3", "4", userCode);
            privilege.BrowseMoneyForDTSQD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForDTSQD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForDTSQD = CheckEnable(strPricePrivilege, 1);
            //销售送货单
            strPricePrivilege = GetByUserCode("3", "2", userCode);
            privilege.BrowseMoneyForDSEND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForDSEND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForDSEND = CheckEnable(strPricePrivilege, 1);
            //销售改价
            strPricePrivilege = GetByUserCode("3", "7", userCode);
            // EditMoneyForDSEND has to be assigned before the QDDBD block, because that block
            // copies it.
            privilege.EditMoneyForDSEND = CheckEnable(strPricePrivilege, 4);
            //订单退送
            strPricePrivilege = GetByUserCode("3", "5", userCode);
            privilege.BrowseMoneyForDTSND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForDTSND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForDTSND = CheckEnable(strPricePrivilege, 1);
            //其中金额
            strPricePrivilege = GetByUserCode("3", "3", userCode);
            privilege.BrowseMoneyForQDDBD = CheckEnable(strPricePrivilege, 4);
            // No character is read for this flag; it mirrors pair 3,7 at position 4, so a change
            // to that string changes both EditMoneyForDSEND and EditMoneyForQDDBD.
            privilege.EditMoneyForQDDBD = privilege.EditMoneyForDSEND;
            privilege.BrowseForQDDBD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForQDDBD = CheckEnable(strPricePrivilege, 1);
            //订单退货
            strPricePrivilege = GetByUserCode("3", "6", userCode);
            privilege.BrowseMoneyForQDTHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForQDTHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForQDTHD = CheckEnable(strPricePrivilege, 1);
            //盘点金额
            strPricePrivilege = GetByUserCode("4", "1", userCode);
            privilege.BrowseMoneyForPHJRD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPHJRD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPHJRD = CheckEnable(strPricePrivilege, 1);
            //盘点退订
            strPricePrivilege = GetByUserCode("4", "4", userCode);
            privilege.BrowseMoneyForPTSQD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPTSQD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPTSQD = CheckEnable(strPricePrivilege, 1);
            //帐面成本
            strPricePrivilege = GetByUserCode("4", "2", userCode);
            privilege.BrowseMoneyForPSEND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPSEND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPSEND = CheckEnable(strPricePrivilege, 1);
            //盘点退送
            strPricePrivilege = GetByUserCode("4", "5", userCode);
            privilege.BrowseMoneyForPTSND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPTSND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPTSND = CheckEnable(strPricePrivilege, 1);
            //商品合单
            strPricePrivilege = GetByUserCode("4", "3", userCode);
            privilege.BrowseMoneyForSDPHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForSDPHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForSDPHD = CheckEnable(strPricePrivilege, 1);
            //商品退货
            strPricePrivilege = GetByUserCode("4", "6", userCode);
            privilege.BrowseMoneyForSDTHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForSDTHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForSDTHD = CheckEnable(strPricePrivilege, 1);
            //成本价修改
            strPricePrivilege = GetByUserCode("4", "7", userCode);
            // Like the other EditMoney flags, this takes position 4 of the pair with second code 7
            // in its category.
            privilege.EditMoneyForSDPHD = CheckEnable(strPricePrivilege, 4);
            //发出金额
            strPricePrivilege = GetByUserCode("5", "1", userCode);
            privilege.BrowseMoneyForPFJRD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPFJRD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPFJRD = CheckEnable(strPricePrivilege, 1);
            //发出退订
            strPricePrivilege = GetByUserCode("5", "4", userCode);
            privilege.BrowseMoneyForFTSQD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForFTSQD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForFTSQD = CheckEnable(strPricePrivilege, 1);
            //调出送货单
            strPricePrivilege = GetByUserCode("5", "2", userCode);
            privilege.BrowseMoneyForFSEND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForFSEND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForFSEND = CheckEnable(strPricePrivilege, 1);
            //发出退送单
            strPricePrivilege = GetByUserCode("5", "5", userCode);
            privilege.BrowseMoneyForFTSND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForFTSND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForFTSND = CheckEnable(strPricePrivilege, 1);
            //发出损溢合单
            strPricePrivilege = GetByUserCode("5", "3", userCode);
            privilege.BrowseMoneyForPFXHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPFXHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPFXHD = CheckEnable(strPricePrivilege, 1);
            //发出退货单
            strPricePrivilege = GetByUserCode("5", "6", userCode);
            privilege.BrowseMoneyForPFTHD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForPFTHD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForPFTHD = CheckEnable(strPricePrivilege, 1);
            //调出损溢成本修改
            strPricePrivilege = GetByUserCode("5", "7", userCode);
            privilege.EditMoneyForPFXHD = CheckEnable(strPricePrivilege, 4);
            //记账
            strPricePrivilege = GetByUserCode("7", "1", userCode);
            privilege.BrowseMoneyForYCJRD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForYCJRD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForYCJRD = CheckEnable(strPricePrivilege, 1);
            //记送货单
            strPricePrivilege = GetByUserCode("7", "2", userCode);
            privilege.BrowseMoneyForYSEND = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForYSEND = CheckEnable(strPricePrivilege, 0);
            privilege.EditForYSEND = CheckEnable(strPricePrivilege, 1);
            //进损溢单
            strPricePrivilege = GetByUserCode("7", "3", userCode);
            privilege.BrowseMoneyForSPYCD = CheckEnable(strPricePrivilege, 4);
            privilege.BrowseForSPYCD = CheckEnable(strPricePrivilege, 0);
            privilege.EditForSPYCD = CheckEnable(strPricePrivilege, 1);
            //成本修改
            strPricePrivilege = GetByUserCode("7", "9", userCode);
            // This last EditMoney flag uses second code 9 rather than 7.
            privilege.EditMoneyForSPYCD = CheckEnable(strPricePrivilege, 4);

            return privilege;
        }
        /// <summary>
        /// Builds a second ExpandoObject of general rights, again holding the int 0 or 1 per
        /// property. Several properties can come from one string at different positions, and the
        /// positions read here (0, 1, 2, 3, 5 and 6 to 8) differ from those in SetPricePrivilege,
        /// even for pairs both methods query, such as 3,3.
        /// </summary>
        public dynamic SetUserRight(string userCode)
        {
            dynamic right = new ExpandoObject();
            //商品浏览
            var strUserRight = GetByUserCode("1", "17", userCode);
            // GoodsBrowse and GoodsEdit come from positions 0 and 1 of the single string for pair
            // 1,17, so one query serves both.
            right.GoodsBrowse = this.CheckEnable(strUserRight, 0);
            //商品修改
            right.GoodsEdit = this.CheckEnable(strUserRight, 1);
            //供应商浏览
            strUserRight = GetByUserCode("1", "36", userCode);
            right.SupplierBrowse = this.CheckEnable(strUserRight, 0);
            //供应商修改
            right.SupplierEdit = this.CheckEnable(strUserRight, 1);
            //客户浏览
            strUserRight = GetByUserCode("1", "37", userCode);
            // CustomerBrowse starts at 1 and drops to 0 only when positions 6, 7 and 8 are all
            // off; a string with a 1 at position 7 alone keeps it at 1. A null or empty string
            // makes all three checks return 0, so the result is 0. A non-empty string shorter than
            // nine characters makes Substring throw in CheckEnable.
            right.CustomerBrowse = 1;
            if (CheckEnable(strUserRight, 6) == 0 && CheckEnable(strUserRight, 7) == 0 && CheckEnable(strUserRight, 8) == 0)
                right.CustomerBrowse = 0;
            //客户修改
            strUserRight = GetByUserCode("1", "38", userCode);
            // CustomerEdit reads pair 1,38, not the pair 1,37 used for CustomerBrowse.
            right.CustomerEdit = this.CheckEnable(strUserRight, 1);
            //销售送货单
            strUserRight = GetByUserCode("3", "2", userCode);
            // Position 2 is read here, a position SetPricePrivilege never uses for the same pair.
            right.SHForDSEND = this.CheckEnable(strUserRight, 2);
            //订购退送单
            strUserRight = GetByUserCode("3", "5", userCode);
            right.SHForDTSND = this.CheckEnable(strUserRight, 2);
            //订购其他单据
            strUserRight = GetByUserCode("3", "3", userCode);
            // Positions 1, 2 and 3 of one string become three separate properties, so the string
            // must have at least four characters unless it is null or empty.
            right.EditForQDDBD = this.CheckEnable(strUserRight, 1);
            right.OutForQDDBD = this.CheckEnable(strUserRight, 2);
            right.InForQDDBD = this.CheckEnable(strUserRight, 3);
            //订购退货单
            strUserRight = GetByUserCode("3", "6", userCode);
            right.OutForQDTHD = this.CheckEnable(strUserRight, 2);
            right.InForQDTHD = this.CheckEnable(strUserRight, 3);
            //损益单
            strUserRight = GetByUserCode("5", "3", userCode);
            // Only position 5 of this string is used, which is why it must be at least six
            // characters long when not empty.
            right.JZForPFXHD = this.CheckEnable(strUserRight, 5);
            //核定信用额
            strUserRight = GetByUserCode("5", "7", userCode);
            // VerifyCreditLine reads position 3 of pair 5,7, the same pair whose position 4 feeds
            // EditMoneyForPFXHD in SetPricePrivilege.
            right.VerifyCreditLine = this.CheckEnable(strUserRight, 3);
            return right;
        }
        /// <summary>
        /// Sets two flags from bits of a single integer read from ZXMAIN, so the result is the same
        /// for every user. Both flags are set to 0 first so that they exist on the object even when
        /// no bit matches.
        /// </summary>
        private dynamic BindGHSForShangpin(dynamic pricePrivilege)
        {
            pricePrivilege.BindGHSForJORDER = 0;
            pricePrivilege.BindGHSForJTSQD = 0;
            var sql = "SELECT BINT2 FROM ZXMAIN WHERE ID='2'";
            // Reads the BINT2 column of the ZXMAIN row whose ID is '2' as an int.
            int priority = db.Sql(sql).QuerySingle<int>();
            // 0x120 is 0x100 plus 0x20 (32), so this branch needs both bits. For 0x160 the mask
            // gives 0x120 and sets both flags. For 0x30 this test fails and the 32 test passes,
            // setting only JTSQD. For 0x100 only the last test passes, setting only JORDER. For 0
            // both stay 0. The chain gives the same result as testing each bit on its own.
            if ((priority & 0x120) == 0x120)
            {
                pricePrivilege.BindGHSForJORDER = 1;
                pricePrivilege.BindGHSForJTSQD = 1;
            }
            else if ((priority & 32) == 32)
            {
                pricePrivilege.BindGHSForJTSQD = 1;
            }
            else if ((priority & 0x100) == 0x100)
            {
                pricePrivilege.BindGHSForJORDER = 1;
            }
            return pricePrivilege;
        }
        private string GetByUserCode(string dldm, string zxdm, string userCode)
        {
            var sql = "SELECT QX FROM BSGROUP_QX2 WHERE DLDM=@0 AND ZXDM=@1 AND GROUPID=(SELECT TOP 1 GROUPID FROM dbo.BSUSER_GROUP WHERE USERID=@2)";
            var privilege = db.Sql(sql, dldm, zxdm, userCode).QuerySingle<string>();
            return privilege;
        }
        /// <summary>
        /// Reads the character at index and returns 1 if it converts to 1 through GConvert,
        /// otherwise 0. A null or empty string gives 0 for every index. A non-empty string must be
        /// longer than index, because Substring(index, 1) throws ArgumentOutOfRangeException when
        /// index + 1 exceeds the length.
        /// </summary>
        private int CheckEnable(string privilege, int index)
        {
            if (string.IsNullOrEmpty(privilege)) return 0;
            var s = privilege.Substring(index, 1);
            // Any character whose converted value is not 1 counts as off, so only an exact 1
            // enables a flag.
            if (!string.IsNullOrEmpty(s) && Grady.Utils.GConvert.To<int>(s) == 1)
                return 1;
            return 0;
        }

        /// <summary>
        /// 获取当前用户功能权限
        /// </summary>
        /// <param name="userCode"></param>
        /// <returns></returns>
        public List<Function> GetFunctionRight(string userCode)
        {
            // Each pair below is checked at position 0 only. When it is on, a Function with only
            // FuncCode set is added. The list keeps the order of the checks and is empty if none
            // are on. Each FuncCode appears once, so the list has no duplicates.
            var functions = new List<Function>();
            //进货订单
            var strFunctionRight = GetByUserCode("2", "1", userCode);
            var FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight==1)
                functions.Add(new Function() { FuncCode = "010163" });

            //进货送货
            strFunctionRight = GetByUserCode("2", "2", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010164" });

            //采购单
            strFunctionRight = GetByUserCode("2", "3", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010165" });

            //商品订单
            strFunctionRight = GetByUserCode("3", "1", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010222" });

            //商品送货
            strFunctionRight = GetByUserCode("3", "2", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010223" });

            //订货单
            strFunctionRight = GetByUserCode("3", "3", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010224" });

            //盘点直接入库
            strFunctionRight = GetByUserCode("4", "1", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010273" });

            //帐面存货成本
            strFunctionRight = GetByUserCode("4", "2", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010274" });

            //盘点调帐单
            strFunctionRight = GetByUserCode("4", "3", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010275" });

            //发出转入单
            strFunctionRight = GetByUserCode("5", "1", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010324" });

            //发出送货单
            strFunctionRight = GetByUserCode("5", "2", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010325" });

            //发出损溢单
            strFunctionRight = GetByUserCode("5", "3", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010326" });

            //记存货账
            strFunctionRight = GetByUserCode("7", "1", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010440" });

            //记销售帐
            strFunctionRight = GetByUserCode("7", "2", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010441" });

            //记采购账
            strFunctionRight = GetByUserCode("7", "3", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010442" });

            //客户类型区分
            strFunctionRight = GetByUserCode("35", "13", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "090233" });

            //启用信用额
            strFunctionRight = GetByUserCode("35", "20", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "090242" });

            //客户类型设置
            strFunctionRight = GetByUserCode("35", "24", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "090154" });

            //断货通知
            strFunctionRight = GetByUserCode("5", "12", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010360" });

            //进货预约订单
            strFunctionRight = GetByUserCode("2", "12", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010160" });

            //盘点预约订单
            strFunctionRight = GetByUserCode("4", "12", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010260" });

            //供应商调帐单
            strFunctionRight = GetByUserCode("7", "13", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010515" });

            //客户调帐单
            strFunctionRight = GetByUserCode("6", "34", userCode);
            FunctionRight = CheckEnable(strFunctionRight, 0);
            if (FunctionRight == 1)
                functions.Add(new Function() { FuncCode = "010660" });

            return functions;
        }
    }
}
