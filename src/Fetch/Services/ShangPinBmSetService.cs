/*
 * Generates a new product code from the SPBMSET rule row with ID 0 and the posted product
 * attributes. The rule defines up to fourteen segments, each with a length, a padding rule and an
 * XH output position. GetNewKey builds each enabled segment with SubAndPaddingString, takes
 * attribute text through GetAttributeValue, and draws a serial number from SPBHWH keyed by six
 * attribute values. The segments are then joined in XH order, or in a fixed order when the main XH
 * fields are all zero.
 */
using System.Web;
using System.Security.Policy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grady.Core;
using Grady.Data;
using Grady.Utils;

namespace API.Web.Models
{
    public class ShangPinBmSetService : ServiceBase<ShangPin>
    {
        #region 生成商品编码

        //生成编码规则
        public string GetNewKey(JObject data)
        {
            string newKey = "";
            string sql = @"SELECT ID,QZF,SX1,SX2,SX3,SX4,LSH,L1,L2,L3,L4,L5,L6,D1,D2,D3,D4,D5,D6,
                                            BYZD1,BYZD2,BYZD3,BYZD4,BYZD5,BYZD6,BYZD7,BYZD8,BYZD9,BYZD10,
                                            BYZD11,BYZD12,BYZD13,BYZD14,BYZD15,BYZD16,BYZD17,BYZD18,BYZD19,BYZD20,SX7 AS SX5,SX8 AS SX6,L7,L8,L9,L10,L11,L12,L13,L14,D7,D8,
                                            XH1,XH2,XH3,XH4,XH5,XH6,XH7,XH8,XH9,XH10,XH11,XH12,XH13,XH14
                                            FROM SPBMSET WHERE ID= @0";
            // The query aliases SX7 and SX8 as SX5 and SX6, so the fifth and sixth attribute
            // numbers come from those columns.
            var bmSet = db.Sql(sql, "0").QuerySingle<ShanpinBmSet>(null);

            //获取属性值
            string x1 = "-999";
            string x2 = "-999";
            string x3 = "-999";
            string x4 = "-999";
            string x5 = "-999";
            string x6 = "-999";
            // The serial starts from the rule's LSH value and is replaced by the SPBHWH counter
            // when one already exists for these attributes.
            int djh = bmSet.LSH;
            //木条编号或流水编号
            string sp1 = "";
            string sp2 = "";
            string sp3 = "";
            string sp4 = "";
            string sp5 = "";
            string sp7 = "";
            string sp8 = "";
            string sp9 = "";
            string sp10 = "";
            string sp11 = "";
            string sp12 = "";
            string sp13 = "";
            string sp14 = "";
            string sp6 = "";

            #region 变量赋值

            //XH取值1-14的流水号，默认为0
            string[] xhvalues = new string[14];
            string[] xhvalue = new string[14];
            int[] xhno = new int[14];

            xhno[0] = bmSet.XH1;
            xhno[1] = bmSet.XH2;
            xhno[2] = bmSet.XH3;
            xhno[3] = bmSet.XH4;
            xhno[4] = bmSet.XH5;
            xhno[5] = bmSet.XH6;
            xhno[6] = bmSet.XH7;
            xhno[7] = bmSet.XH8;
            xhno[8] = bmSet.XH9;
            xhno[9] = bmSet.XH10;
            xhno[10] = bmSet.XH11;
            xhno[11] = bmSet.XH12;
            xhno[12] = bmSet.XH13;
            xhno[13] = bmSet.XH14;
            // XH8 to XH13 are left out of this test, so the zero-filled segments built from L9 to
            // L14 are enabled only by their own XH value.
            bool allXhZero = bmSet.XH1 == 0 && bmSet.XH2 == 0 && bmSet.XH3 == 0 && bmSet.XH4 == 0 && bmSet.XH5 == 0 && bmSet.XH6 == 0 && bmSet.XH7 == 0 && bmSet.XH14 == 0;

            //第一级长度和小数位会因为前缀不足的情况下,填充特定位数的 0
            if (bmSet.L1 > 0&&(bmSet.XH1>0 || allXhZero))
            {
                sp1 = SubAndPaddingString(bmSet.QZF, bmSet.L1, bmSet.D1);
                xhvalues[0] = sp1;
            }
            if (bmSet.L2 > 0 && (bmSet.XH2 > 0 || allXhZero))
            {
                x1 = GetAttributeValue(bmSet.SX1, data);
                sp2 = SubAndPaddingString(x1, bmSet.L2, bmSet.D2);
                xhvalues[1] = sp2;
            }
            if (bmSet.L3 > 0 && (bmSet.XH3 > 0 || allXhZero))
            {
                x2 = GetAttributeValue(bmSet.SX2, data);
                sp3 = SubAndPaddingString(x2, bmSet.L3, bmSet.D3);
                xhvalues[2] = sp3;
            }
            if (bmSet.L4 > 0 && (bmSet.XH4 > 0 || allXhZero))
            {
                x3 = GetAttributeValue(bmSet.SX3, data);
                sp4 = SubAndPaddingString(x3, bmSet.L4, bmSet.D4);
                xhvalues[3] = sp4;
            }
            if (bmSet.L5 > 0 && (bmSet.XH5 > 0 || allXhZero))
            {
                x4 = GetAttributeValue(bmSet.SX4, data);
                sp5 = SubAndPaddingString(x4, bmSet.L5, bmSet.D5);
                xhvalues[4] = sp5;
            }
            if (bmSet.L7 > 0 && (bmSet.XH6 > 0 || allXhZero))
            {
                x5 = GetAttributeValue(bmSet.SX5, data);
                sp7 = SubAndPaddingString(x5, bmSet.L7, bmSet.D7);
                xhvalues[5] = sp7;
            }
            if (bmSet.L8 > 0 && (bmSet.XH7 > 0 || allXhZero))
            {
                x6 = GetAttributeValue(bmSet.SX6, data);
                sp8 = SubAndPaddingString(x6, bmSet.L8, bmSet.D8);
                xhvalues[6] = sp8;
            }
            if (bmSet.L9 > 0 && bmSet.XH8 > 0)
            {
                // These segments hold a 0 trimmed or padded to length, so L9 of 3 with D9 of 1
                // gives 000.
                sp9 = SubAndPaddingString("0", bmSet.L9, bmSet.D9);
                xhvalues[7] = sp9;
            }
            if (bmSet.L10 > 0 && bmSet.XH9 > 0)
            {
                sp10 = SubAndPaddingString("0", bmSet.L10, bmSet.D10);
                xhvalues[8] = sp10;
            }
            if (bmSet.L11 > 0 && bmSet.XH10 > 0)
            {
                sp11 = SubAndPaddingString("0", bmSet.L11, bmSet.D11);
                xhvalues[9] = sp11;
            }
            if (bmSet.L12 > 0 && bmSet.XH11 > 0)
            {
                sp12 = SubAndPaddingString("0", bmSet.L12, bmSet.D12);
                xhvalues[10] = sp12;
            }
            if (bmSet.L13 > 0 && bmSet.XH12 > 0)
            {
                sp13 = SubAndPaddingString("0", bmSet.L13, bmSet.D13);
                xhvalues[11] = sp13;
            }
            if (bmSet.L14 > 0 && bmSet.XH13 > 0)
            {
                sp14 = SubAndPaddingString("0", bmSet.L14, bmSet.D14);
                xhvalues[12] = sp14;
            }
            if (bmSet.L6 > 0 && (bmSet.XH14 > 0 || allXhZero))
            {
                sql = "SELECT DJH FROM SPBHWH WHERE SX1 = @0 AND SX2 = @1 AND SX3 = @2 AND SX4 = @3 AND SX5 = @4 AND SX6 = @5";
                var tmp1 = db.Sql(sql, x1, x2, x3, x4, x5, x6).QuerySingle<ShangPinBmDJH>(null);
                if (tmp1 == null)
                {
                    // The first use of an attribute combination stores LSH+1 as the next counter
                    // while this code uses LSH. Later uses take the stored value and then
                    // increment it, so each combination gets consecutive serials.
                    sql = "INSERT INTO SPBHWH(BMFS,SX1,SX2,SX3,SX4,SX5,SX6,DJH) VALUES(@0,@1,@2,@3,@4,@5,@6,@7)";
                    db.Sql(sql, "0", x1, x2, x3, x4, x5, x6, djh + 1).Execute();
                }
                else
                {
                    sql = "UPDATE SPBHWH set DJH=Isnull(DJH,0)+1 WHERE  SX1 = @0 AND SX2 = @1 AND SX3 = @2 AND SX4 = @3 AND SX5 = @4 AND SX6 = @5";
                    db.Sql(sql, x1, x2, x3, x4, x5, x6).Execute();
                    djh = tmp1.DJH;
                }
                // With L6 of 4 and D6 of 1, serial 7 becomes 0007; a serial longer than L6 keeps
                // only its rightmost digits.
                sp6 = SubAndPaddingString(djh.ToString(), bmSet.L6, bmSet.D6);
                xhvalues[13] = sp6;

                sql = "UPDATE SPBMSET set BYZD19 =@0 WHERE ID=@1 ";
                db.Sql(sql, djh + 1, 0).Execute();
            
            }

            //根据XH1-14赋值的号数，按顺序将赋值的值打印输出
            for (int i = 0; i < 14; i++)
            {
                // XH values are 1-based output positions, so XH1 of 2 with XH2 of 1 puts the first
                // attribute segment before the prefix. A value above 14 throws, and two slots with
                // the same position keep the later one. Unfilled positions add nothing, because
                // null concatenates as empty.
                int n = xhno[i];
                if (n > 0)
                {
                    xhvalue[n - 1] = xhvalues[i];
                }
            }

            foreach (string item in xhvalue)
            {
                newKey = newKey + item;
            }


            //如果XH1-XH14都为0的情况下，按顺序将流水号赋值输出
            if (bmSet.XH1 == 0 && bmSet.XH2 == 0 && bmSet.XH3 == 0 && bmSet.XH4 == 0 && bmSet.XH5 == 0 && bmSet.XH6 == 0 && bmSet.XH7 == 0&& bmSet.XH14 ==0 )
            {
                // This is the fallback order: prefix, attributes one to six, then the serial. A
                // prefix AB with L1 3 and D1 1, an attribute 12345 with L2 2, and serial 7 with L6
                // 4 and D6 1 give 0AB450007 when the other segments are off.
                newKey = newKey + sp1 + sp2 + sp3 + sp4 + sp5 + sp7 + sp8 + sp6;
            }
            #endregion

            return newKey;
        }


        //截取和补足字符串
        private string SubAndPaddingString(string value, int len, int rule)
        {
            // Keeps the rightmost len characters when the value is long enough, and left-pads with
            // zeros only when rule is 1. For example, 12345 with len 3 gives 345, and 7 with len 4
            // gives 0007 under rule 1 and 7 otherwise. Null counts as empty.
            string _result = value ?? "";
            if (_result.Length >= len)
                _result = _result.Substring(_result.Length - len, len);
            else
            {
                if (rule == 1)
                    _result = _result.PadLeft(len, '0');
            }
            return _result;
        }

        private string GetAttributeValue(int sx , JObject data)
        {
            string temp = "";
            // Numbers 7 to 10 map to fixed BYZD keys and any other number to FJSX plus the number,
            // so 3 reads FJSX3. A missing key yields null, which SubAndPaddingString treats as
            // empty.
            switch (sx)
            {
                //针对C位列表
                case 7:
                    temp = "BYZD8";
                    break;
                //针对D位列表
                case 8:
                    temp = "BYZD4";
                    break;
                //针对E位列表
                case 9:
                    temp = "BYZD5";
                    break;
                //针对B位列表
                case 10:
                    temp = "BYZD3";
                    break;
                default:
                    temp = string.Concat("FJSX", sx);
                    break;
            }

            var result = data.Value<string>(temp);
            return result;
            
        }

        #endregion

    }
}
