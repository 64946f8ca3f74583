namespace API.Web.Models
{
    /// <summary>
    /// 颜色和尺码明细
    /// </summary>
    public class ColorAndSizeMX
    {
            /// <summary>
                /// 规格1代码
                /// </summary>
            public string GGDM { get; set; }

            /// <summary>
                /// 规格1名称
                /// </summary>
            public string GGMC { get; set; }
    }

}
