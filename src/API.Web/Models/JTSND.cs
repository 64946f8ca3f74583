using Grady.Core;

namespace API.Web.Models
{

  /// <summary>
  /// Each instance is identified by DJBH, the only member marked [PrimaryKey]; the other members
  /// carry no key attribute.
  /// </summary>
  public class JTSND: ModelBase
  {
    /// <summary>
    /// DJBH
    /// </summary>		    
    [PrimaryKey]
    public string DJBH
    {
        // As a string key, DJBH has no default and stays null until assigned, so set it before the
        // instance is used as keyed data.
        get;
        set;
    }
    /// <summary>
    /// RQ
    /// </summary>		    
    public System.DateTime? RQ
    {
        // The date members are DateTime?, so a missing date is null instead of DateTime.MinValue;
        // check HasValue before reading Value.
        get;
        set;
    }
    /// <summary>
    /// YDJH
    /// </summary>		    
    public string YDJH
    {
        get;
        set;
    }
    /// <summary>
    /// QYDM
    /// </summary>		    
    public string QYDM
    {
        get;
        set;
    }
    /// <summary>
    /// QDDM
    /// </summary>		    
    public string QDDM
    {
        get;
        set;
    }
    /// <summary>
    /// DM1
    /// </summary>		    
    public string DM1
    {
        get;
        set;
    }
    /// <summary>
    /// DM2
    /// </summary>		    
    public string DM2
    {
        get;
        set;
    }
    /// <summary>
    /// DM2_1
    /// </summary>		    
    public string DM2_1
    {
        get;
        set;
    }
    /// <summary>
    /// DM4
    /// </summary>		    
    public string DM4
    {
        get;
        set;
    }
    /// <summary>
    /// YGDM
    /// </summary>		    
    public string YGDM
    {
        get;
        set;
    }
    /// <summary>
    /// BYZD1
    /// </summary>		    
    public string BYZD1
    {
        get;
        set;
    }
    /// <summary>
    /// BYZD12
    /// </summary>		    
    public decimal? BYZD12
    {
        // The amount members are decimal? rather than decimal, so null (no value) stays distinct
        // from 0; code that sums them has to handle null.
        get;
        set;
    }
    /// <summary>
    /// YXRQ
    /// </summary>		    
    public System.DateTime? YXRQ
    {
        get;
        set;
    }
    /// <summary>
    /// DJXZ
    /// </summary>		    
    public string DJXZ
    {
        get;
        set;
    }
    /// <summary>
    /// FPLX
    /// </summary>		    
    public int FPLX
    {
        // FPLX is the only value type here that is not nullable, so a fresh or unset instance
        // holds 0 rather than null, and an unset FPLX looks the same as an explicit 0.
        get;
        set;
    }
    /// <summary>
    /// LL
    /// </summary>		    
    public string LL
    {
        get;
        set;
    }
    /// <summary>
    /// SL
    /// </summary>		    
    public decimal? SL
    {
        get;
        set;
    }
    /// <summary>
    /// JE
    /// </summary>		    
    public decimal? JE
    {
        get;
        set;
    }
    /// <summary>
    /// BZJE
    /// </summary>		    
    public decimal? BZJE
    {
        get;
        set;
    }
    /// <summary>
    /// SCQKJE
    /// </summary>		    
    public decimal? SCQKJE
    {
        get;
        set;
    }
    /// <summary>
    /// YS
    /// </summary>		    
    public string YS
    {
        get;
        set;
    }
    /// <summary>
    /// YSR
    /// </summary>		    
    public string YSR
    {
        get;
        set;
    }
    /// <summary>
    /// YSRQ
    /// </summary>		    
    public System.DateTime? YSRQ
    {
        get;
        set;
    }
    /// <summary>
    /// JZ
    /// </summary>		    
    public string JZ
    {
        get;
        set;
    }
    /// <summary>
    /// JZR
    /// </summary>		    
    public string JZR
    {
        get;
        set;
    }
    /// <summary>
    /// JZRQ
    /// </summary>		    
    public System.DateTime? JZRQ
    {
        get;
        set;
    }
    /// <summary>
    /// JS
    /// </summary>		    
    public string JS
    {
        get;
        set;
    }
    /// <summary>
    /// JSR
    /// </summary>		    
    public string JSR
    {
        get;
        set;
    }
    /// <summary>
    /// JSRQ
    /// </summary>		    
    public System.DateTime? JSRQ
    {
        get;
        set;
    }
    /// <summary>
    /// SP
    /// </summary>		    
    public string SP
    {
        get;
        set;
    }
    /// <summary>
    /// SPR
    /// </summary>		    
    public string SPR
    {
        get;
        set;
    }
    /// <summary>
    /// SPRQ
    /// </summary>		    
    public System.DateTime? SPRQ
    {
        get;
        set;
    }
    /// <summary>
    /// BYZD9
    /// </summary>		    
    public decimal? BYZD9
    {
        get;
        set;
    }
    /// <summary>
    /// LLR
    /// </summary>		    
    public string LLR
    {
        get;
        set;
    }
    /// <summary>
    /// ZDR
    /// </summary>		    
    public string ZDR
    {
        get;
        set;
    }
    /// <summary>
    /// RQ_4
    /// </summary>		    
    public System.DateTime? RQ_4
    {
        get;
        set;
    }
    /// <summary>
    /// BYZD5
    /// </summary>		    
    public string BYZD5
    {
        get;
        set;
    }
    /// <summary>
    /// RQ_3
    /// </summary>		    
    public System.DateTime? RQ_3
    {
        get;
        set;
    }
    /// <summary>
    /// BZ
    /// </summary>		    
    public string BZ
    {
        get;
        set;
    }
  }
}
