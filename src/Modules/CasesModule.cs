/*
 * Serves authenticated routes under "cases" for paged listing with optional search, single-record
 * report and edit views, updating and deleting a record, and starting a data sync. The index route
 * only works out the page count, and the list route renders the "_list" view for a page chosen by
 * query parameters "p" and "q". Each handler opens its own connection through
 * Config.OpenDbConnection and disposes it before building the response. Update and delete answer
 * with the route parameters serialized as JSON, plus a success flag and an alert message.
 */
using Nancy;
using SpermAnalyzerApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.ModelBinding;
using ServiceStack.OrmLite;
using Nancy.Security;

namespace SpermAnalyzerApp.Modules
{
    public class CasesModule : BaseModule
    {
        /// <summary>
        /// Shared by the index and list routes, so both compute the same page total.
        /// </summary>
        const int PageSize = 10;

        /// <summary>
        /// Fields the Put route never binds from the request; UpdateAt is then set by the server
        /// instead.
        /// </summary>
        string[] Blacklist = new[] { "Id", "CreateAt", "UpdateAt", "DiagnosticData" };

        public CasesModule() : base("cases")
        {
            // Applies to every route registered in this module.
            this.RequiresAuthentication();

            Get["/"] = parameters =>
            {
                int count = Case.Sum();
                parameters.PageSize = PageSize;
                // Ceiling division, so a count of 23 gives 3 pages and a count of 20 gives 2.
                parameters.PageTotal = count % PageSize == 0 ? count / PageSize : count / PageSize + 1;

                return View["index", parameters];
            };

            Get["/list"] = List;

            Get["/{id}"] = parameters =>
            {
                int id = (int)parameters.id;
                using (var db = Config.OpenDbConnection())
                {
                    parameters.Case = db.SingleById<Case>(id);
                }

                return View["report", parameters];
            };

            Get["/{id}/edit"] = parameters =>
            {
                int id = (int)parameters.id;
                using (var db = Config.OpenDbConnection())
                {
                    parameters.Case = db.SingleById<Case>(id);
                }

                return View["edit", parameters];
            };

            Put["/{id}"] = parameters =>
            {
                int id = (int)parameters.id;
                int affectedRows = 0;
                using (var db = Config.OpenDbConnection())
                {
                    var c = db.SingleById<Case>(id);
                    // Returns before any binding, so a missing id produces no update attempt.
                    if (c == null) return HttpStatusCode.NotFound;
                    this.BindTo(c, Blacklist);
                    c.UpdateAt = DateTime.Now;
                    // The affected row count decides which flag and alert are sent back.
                    affectedRows = db.Update(c);
                }

                if (affectedRows > 0)
                {
                    parameters.succeed = true;
                    parameters.alert = string.Format("保存记录成功！", id);
                }
                else
                {
                    parameters.succeed = false;
                    parameters.alert = string.Format("保存记录失败！请再次尝试。", id);
                }

                // The JSON carries the route's id as well as succeed and alert.
                return ServiceStack.DynamicJson.Serialize(parameters);
            };

            Delete["/{id}"] = parameters =>
            {
                int id = (int)parameters.id;
                int affectedRows = 0;
                using (var db = Config.OpenDbConnection())
                {
                    affectedRows = db.DeleteById<Case>(id);
                }

                if (affectedRows > 0)
                {
                    parameters.succeed = true;
                    parameters.alert = string.Format("删除记录成功！", id);
                }
                else
                {
                    parameters.succeed = false;
                    parameters.alert = string.Format("删除记录失败！请再次尝试。", id);
                }

                return ServiceStack.DynamicJson.Serialize(parameters);
            };

            // The true flag registers an async handler, and the response waits for collection from
            // the configured data path to finish.
            Post["/sync", true] = async (parameters, context) =>
            {
                await Collector.Instance.CollectRecordAsync(Setting.Instance.DataPath);

                return true;
            };
        }

        private object List(dynamic parameters)
        {
            string query = Request.Query.q;
            // Whitespace-only input trims to empty and is treated as no search.
            query = query == null ? null : query.ToString().Trim();

            using(var db = Config.OpenDbConnection())
            {
                long count = string.IsNullOrEmpty(query)
                    ? db.Count<Case>()
                    : db.Count<Case>(x => x.PatientName.Contains(query) ||
                                          x.ReportID.Contains(query));
                // Same ceiling rule as the index route, so the page total is 0 when nothing
                // matches.
                long pageTotal = count % PageSize == 0 ? count / PageSize : count / PageSize + 1;
                parameters.CaseSum = count;
                parameters.PageTotal = pageTotal;
                parameters.Cases = new List<Case>();

                // An empty table with no search returns an empty list without checking "p".
                if (string.IsNullOrEmpty(query) && count <= 0)
                    return View["_list", parameters];

                int pageId;
                // A missing, non-numeric, negative or too-large "p" yields 404. With a search that
                // matches nothing, pageTotal is 0, so only p=0 passes.
                if (!Int32.TryParse(Request.Query.p, out pageId) || pageId < 0 || pageId > pageTotal)
                    return new NotFoundResponse();

                // Page 0 is read as page 1, so the offset below never goes negative.
                pageId = pageId == 0 ? 1 : pageId;

                if (string.IsNullOrEmpty(query))
                {
                    // Page 3 skips 20 rows and takes 10, oldest CreateAt first.
                    parameters.Cases = db.Select<Case>(q => q.OrderBy(x => x.CreateAt).
                            Limit((pageId - 1) * PageSize, PageSize));
                }
                else
                {
                    parameters.Query = query;

                    // Uses the same filter as the count, so the page total matches the filtered
                    // rows.
                    parameters.Cases = db.Select<Case>(q => q.Where(x => x.PatientName.Contains(query) ||
                                                         x.ReportID.Contains(query)).
                            OrderBy(x => x.CreateAt).Limit((pageId - 1) * PageSize, PageSize));
                }
            }

            return View["_list", parameters];
        }
    }
}
