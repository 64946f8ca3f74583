/*
 * Settings row that ParamSettingService writes to the PrineNex_ParamSetting table, matching the
 * row on ID. Every setting except VerifyPersonMobile is an int.
 */
using System.Web;

namespace API.Web.Models
{
    public class ParamSetting : Grady.Core.ModelBase
    {
        /// <summary>
        /// ID is the only field the edit's where clause compares, so it must identify the existing
        /// row.
        /// </summary>
        public int ID { get; set; }
        //系统参数
        public int AutoJZForSKD { get; set; }
        public int UseWxPay { get; set; }
        public int AutoCodeForSupplier { get; set; }
        public int AutoCodeForCustomer { get; set; }
        public int OrderDetailsFoldingShow { get; set; }
        public int UseDiscountVerificationCode { get; set; }
        public int StrictlyControl{ get; set; }
        public string VerifyPersonMobile { get; set; }
        public int UseFourCashier { get; set; }
        public int UseRepetitiveVerify { get; set; }
        public int UseOffLineSQLite { get; set; }
        public int UseBarCodeScan { get; set; }
        public int ChooseColorByGroup { get; set; }
        public int CreateDLSHD { get; set; }
        public int showBalance { get; set; }

    }
}
