/*
 * Holds one display setting per column, identified by TableName and NameKey together.
 */
namespace API.Web.Models
{
    using Grady.Core;

    public class UIConfigure : ModelBase
    {
        [PrimaryKey]
        public string TableName { get; set; }

        [PrimaryKey]
        public string NameKey { get; set; }

        public string CaptionName { get; set; }

        public int IsVisible { get; set; }
    }
}
