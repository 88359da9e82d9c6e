/*
 * Serves the admin-only settings pages under the "settings" base path. A GET renders the edit view
 * with the shared Setting.Instance, a PUT saves the submitted fields to the database and answers
 * with JSON, and an export route sends case records as a CSV download. The PUT writes the database
 * first, then copies the saved values into Setting.Instance, then calls Collector.Instance.Update.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Security;
using ServiceStack;
using ServiceStack.OrmLite;
using SpermAnalyzerApp.Models;
using System;
using System.IO;
using System.Web;

namespace SpermAnalyzerApp.Modules
{
    public class SettingsModule: BaseModule
    {

        public SettingsModule() : base("settings")
        {
            // Applies to every route below, so callers without the Admin claim are turned away
            // before any handler runs.
            this.RequiresAnyClaim(new string[] { "Admin" });

            Get["/"] = parameters => {
                parameters.SettingObj = Setting.Instance;
                return View["edit", parameters];
            };
            Put["/"] = parameters =>
            {
                // Holds the row count from db.Update; it stays 0 when no row changed, which
                // selects the failure message.
                Int64 result = 0;
                using (var db = Config.OpenDbConnection()) {
                    var settings = new Setting().PopulateWith(Setting.Instance);
                    // Binds the request fields onto a copy; the shared Setting.Instance takes the new
                    // values only once the database update has written them.
                    this.BindTo(settings);

                    result = db.Update(settings);
                    if (result > 0)
                        Setting.Instance.PopulateWith(settings);
                }
                // Runs whether or not the save succeeded.
                Collector.Instance.Update();

                if (result > 0)
                {
                    parameters.succeed = true;
                    parameters.alert = String.Format("系统设置保存成功！");
                }
                else
                {
                    parameters.succeed = false;
                    parameters.alert = String.Format("系统设置保存失败！请再次尝试。");
                }
                // The parameters bag, with succeed and alert added, becomes the response body.
                return DynamicJson.Serialize(parameters);
            };

            Get["/export", true] = async (parameters, context) =>
            {
                Stream stream = await Utils.CaseSaveToCSVAsync();
                // A null stream from the export helper becomes a 404.
                if (stream == null)
                {
                    return HttpStatusCode.NotFound;
                }
                else
                {
                    // The file name carries the current date in the server's short date format.
                    return Response
                        .FromStream(stream, "text/plain")
                        .AsAttachment("记录数据 " + DateTime.Now.ToShortDateString() + ".csv", "text/csv");
                }
            };
        }
    }
}
