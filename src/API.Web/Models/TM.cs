using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 邮政编码表
    /// 打印格式表，此表打印格式有多的可能性并需要优先适应需求，
    /// 同时优先适应动态打印需求，动态打印先做动态处理，而非直接使用BARTENDER打印，
    /// 目前此表服务BG11110与BG11111单据，前者为矩阵，后者为连续。省总那边还有2个BG11112,BG11113，此两者先不开
    /// 添加 MINLEN 与MAXLEN 以适应不同长度，生产编码后需要验证长度从打印流水关键词区分前者才能开后者
    /// </summary>
    public class TM : ModelBase
    {
        /// <summary>
        /// 主键
        /// </summary>
        [PrimaryKey]
        public string TMID { get; set; }
        /// <summary>
        /// 打印格式 的 类型
        /// </summary>
        public string GRADE { get; set; }
        /// <summary>
        /// 模式 0默认 1 矩阵 2连续
        /// </summary>
        public int MODE { get; set; }
        /// <summary>
        /// 邮编最少长度
        /// </summary>
        public int? MINLEN { get; set; }
        /// <summary>
        /// 邮编最大长度
        /// </summary>
        public int? MAXLEN { get; set; }
        /// <summary>
        /// 使用何种分隔符，默认为“｜”
        /// </summary>
        public string SEPA { get; set; }
        /// <summary>
        /// 最后一列是否要补上分隔符，默认为否
        /// </summary>
        public string LASTDEF { get; set; }
        /// <summary>
        /// 第一列位置。一维数组，第奇数为左边起的距离，第偶数为上边起的距离，单位为毫米
        /// </summary>
        public int? P1 { get; set; }
        /// <summary>
        /// 第一行起始位置的行号，默认为1
        /// </summary>
        public int? L1 { get; set; }
        /// <summary>
        /// 第一列对应字段，多个以TAB分隔，该字段组成后作为条码
        /// </summary>
        public string D1 { get; set; }
        /// <summary>
        /// 第一列特殊格式，footer为占位符，顶替分隔符，0补‘0’默认空格补齐，“”空字符，内容要去除内部空格
        /// </summary>
        public string F1 { get; set; }
        /// <summary>
        /// 文字、条码启始垂直位置 P2第偶数+L2
        /// </summary>
        public int? P2 { get; set; }
        /// <summary>
        /// 第二行起始位置的行号，默认为1
        /// </summary>
        public int? L2 { get; set; }
        /// <summary>
        /// 第二列对应字段，多个以TAB分隔，该字段组成后作为条码 
        /// </summary>
        public string D2 { get; set; }
        /// <summary>
        /// 第二列特殊格式，footer为占位符，顶替分隔符，0补‘0’默认空格补齐，“”空字符，内容要去除内部空格
        /// </summary>
        public string F2 { get; set; }
        /// <summary>
        /// 第三列位置。一维数组，第奇数为左边起的距离，第偶数为上边起的距离，单位为毫米
        /// </summary>
        public int? P3 { get; set; }
        /// <summary>
        /// 第三
        /// </summary>
        public int? L3 { get; set; }
        /// <summary>
        /// 第三列对应字段，多个以TAB分隔，该字段组成后作为条码 
        /// </summary>
        public string D3 { get; set; }
        /// <summary>
        /// 第三列特殊格式，footer为占位符，顶替分隔符，0补‘0’默认空格补齐，“”空字符，内容要去除内部空格
        /// </summary>
        public string F3 { get; set; }
        /// <summary>
        /// 第四列位置。一维数组，第奇数为左边起的距离，第偶数为上边起的距离，单位为毫米
        /// </summary>
        public int? P4 { get; set; }
        /// <summary>
        /// 第四
        /// </summary>
        public int? L4 { get; set; }
        /// <summary>
        /// 第四列对应字段，多个以TAB分隔，该字段组成后作为条码
        /// </summary>
        public string D4 { get; set; }
        /// <summary>
        /// 第四列特殊格式，footer为占位符，顶替分隔符，0补‘0’默认空格补齐，“”空字符，内容要去除内部空格
        /// </summary>
        public string F4 { get; set; }
        /// <summary>
        /// 第五列位置。一维数组，第奇数为左边起的距离，第偶数为上边起的距离，单位为毫米
        /// </summary>
        public int? P5 { get; set; }
        /// <summary>
        /// 第五
        /// </summary>
        public int? L5 { get; set; }
        /// <summary>
        /// 第五列对应字段，多个以TAB分隔，该字段组成后作为条码
        /// </summary>
        public string D5 { get; set; }
        /// <summary>
        /// 第五列特殊格式，footer为占位符，顶替分隔符，0补‘0’默认空格补齐，“”空字符，内容要去除内部空格
        /// </summary>
        public string F5 { get; set; }

    }
}
