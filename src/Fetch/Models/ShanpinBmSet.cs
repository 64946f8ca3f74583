/*
 * Holds one coding-rule row as plain settable properties on a ModelBase subclass, with no logic of
 * its own, so whatever the values mean is applied by the code that reads them.
 */
using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 商品编码规则 (one SPBMSET row): 前缀QZF, 流水号LSH, 属性来源SX, 段长度L, 补零D, 段顺序XH
    /// </summary>
    public class ShanpinBmSet : ModelBase
    {
        /// <summary>
        /// The only string property; every other property here is an int.
        /// </summary>
        public string QZF { get; set; }

        /// <summary>
        /// As an int, this reads 0 when never set, not null.
        /// </summary>
        public int LSH { get; set; }

        /// <summary>
        /// There are six SX slots against fourteen in each of the L, D and XH groups.
        /// </summary>
        public int SX1 { get; set; }
        public int SX2 { get; set; }
        public int SX3 { get; set; }
        public int SX4 { get; set; }
        public int SX5 { get; set; }
        public int SX6 { get; set; }

        /// <summary>
        /// L1 to L14 are fourteen separate properties, not an array, so a reader must address each
        /// by name.
        /// </summary>
        public int L1 { get; set; }
        public int L2 { get; set; }
        public int L3 { get; set; }
        public int L4 { get; set; }
        public int L5 { get; set; }
        public int L6 { get; set; }
        public int L7 { get; set; }
        public int L8 { get; set; }
        public int L9 { get; set; }
        public int L10 { get; set; }
        public int L11 { get; set; }
        public int L12 { get; set; }
        public int L13 { get; set; }
        public int L14 { get; set; }

        /// <summary>
        /// D1 to D14 follow the same fourteen-slot numbering as L.
        /// </summary>
        public int D1 { get; set; }
        public int D2 { get; set; }
        public int D3 { get; set; }
        public int D4 { get; set; }
        public int D5 { get; set; }
        public int D6 { get; set; }
        public int D7 { get; set; }
        public int D8 { get; set; }
        public int D9 { get; set; }
        public int D10 { get; set; }
        public int D11 { get; set; }
        public int D12 { get; set; }
        public int D13 { get; set; }
        public int D14 { get; set; }

        /// <summary>
        /// XH1 to XH14 complete the third fourteen-slot group.
        /// </summary>
        public int XH1 { get; set; }
        public int XH2 { get; set; }
        public int XH3 { get; set; }
        public int XH4 { get; set; }
        public int XH5 { get; set; }
        public int XH6 { get; set; }
        public int XH7 { get; set; }
        public int XH8 { get; set; }
        public int XH9 { get; set; }
        public int XH10 { get; set; }
        public int XH11 { get; set; }
        public int XH12 { get; set; }
        public int XH13 { get; set; }
        public int XH14 { get; set; }
    }
}
