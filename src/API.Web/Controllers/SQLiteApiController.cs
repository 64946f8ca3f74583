/*
 * Calls GenSQLite.ToSQLiteDB and then always returns a success reply saying generation is under
 * way; the request is not read.
 */
using System.Web;
using System.Web.Http;
using API.Web.Models;
using Grady.Core;
using Grady.Data;
using Grady.Utils;

namespace API.Web.Controllers
{
    public class SQLiteApiController : ApiController
    {
        public object Get(RequestWrapper request)
        {
            GenSQLite.ToSQLiteDB();

            return GenRet.Success("正在生成");
        }
    }
}
