/*
 * Shows a message page built from values that another action placed in TempData before redirecting
 * here. An OperationResult stored under "OperationResult" takes precedence and supplies the type,
 * caption, message, back link and operation name. Without it, a plain type, caption and message
 * set by the caller are shown. With neither, the user is sent to the home page. Any exception is
 * logged under the result's site title if the result was read, otherwise under an empty title, and
 * leads to the Error page.
 */
using System;
using System.Globalization;
using System.Web.Mvc;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Models;

namespace Quatefen.SharePoint.Controllers
{
    // / <summary>
    // / MessageController Class
    // / <para>Responsible for showing a message screen to the user.</para>
    // / </summary>
    [OutputCache(Duration = 0, NoStore = true)]
    public class MessageController : Controller
    {
        public ActionResult Index()
            {
                OperationResult operationResult=null;
                try
                {
                    // The cast throws if the key holds another type, and the catch then logs with
                    // an empty title because operationResult is still null. Reading TempData marks
                    // the entry for removal, so a refresh finds nothing and falls into the home
                    // redirect.
                    operationResult =(OperationResult) TempData["OperationResult"]; 
                    if (operationResult != null)
                    {
                        ViewBag.type = operationResult.RedirectionType.ToString();                       
                    }
                    else if (TempData["message"] != null)
                    {
                        // A message without an operation (HS/Init2): type, caption and message as set.
                        ViewBag.type = TempData["type"];
                        ViewBag.caption = TempData["caption"];
                        ViewBag.message = TempData["message"];
                        return View();
                    }
                    else
                    {
                        // Nothing to show (a refresh or a typed address).
                        return RedirectToAction("Index", "Home");
                    }

                    ViewBag.caption =  operationResult.fnGetCaption();

                    ViewBag.message = operationResult.fnGetMessage();
                    ViewBag.backbutton = operationResult.OriginalUrl;
                    // The operation enum name is passed through ToTitleCase, so a name such as
                    // Synchronisation comes out as "Synchronisation" for the view.
                    ViewBag.controller = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(operationResult.Operation.ToString());

                    return View();

                }
                catch (Exception ex)
                {
                    if (operationResult != null)
                    {
                        LogHelper.fnLogException(operationResult.SiteTitle, ex);
                    }
                    else
                    {
                        LogHelper.fnLogException("", ex);
                    }
                    return RedirectToAction("Index", "Error");
                }
            }

    }
}
