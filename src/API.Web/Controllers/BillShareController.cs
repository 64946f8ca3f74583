/*
 * Serves the BillShare page by rendering its default view with no model.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace API.Web.Controllers
{
    public class BillShareController : Controller
    {
        // GET: /BillShare/
        public ActionResult Index()
        {
            // With no view name given, MVC picks the view named after this action.
            return View();
        }
    }
}
