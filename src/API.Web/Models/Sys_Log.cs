/*
 * Declares an empty Sys_Log class with no members or base type.
 */
namespace API.Web.Models
{
    using Grady.Core;
    using Grady.Data;

    public class Sys_Log
    {
    }
}
