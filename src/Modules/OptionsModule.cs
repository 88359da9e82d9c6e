/*
 * Serves an admin-only editor for option values, grouped by a field key, under the "options" route
 * base. The list route filters options by one key and orders them by weight, highest first. The
 * create and delete routes reply with JSON carrying a succeed flag and an alert message. The up
 * and down routes nudge an option's weight within 0 to 10000. Each handler opens and disposes its
 * own database connection.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ServiceStack;
using ServiceStack.OrmLite;
using SpermAnalyzerApp.Models;
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Linq.Expressions;

namespace SpermAnalyzerApp.Modules
{
    public class OptionsModule : BaseModule
    {
        public OptionsModule()
            : base("options")
        {
            // Set in the constructor, so every route below requires the Admin claim.
            this.RequiresAnyClaim(new[] { "Admin" });
            Get["/"] = parameters =>
            {
                return View["index", parameters];
            };

            Get["/list"] = parameters =>
            {
                string field = (string)Request.Query.field;
                // Only keys listed in Option.OptionKeys are accepted: a missing or unknown field,
                // such as ?field=foo, falls back to the first listed key.
                if (field.IsNullOrEmpty() || !Option.OptionKeys.Contains(field))
                    field = Option.OptionKeys.First();

                parameters.Field = field;
                using (IDbConnection db = Config.OpenDbConnection())
                {
                    // Sorting by weight descending means the up and down routes change the order
                    // of this list.
                    parameters.Options = db.Select<Option>(q => q.Where(x => x.FieldKey == field).OrderByDescending(x => x.FieldWeight));
                }
                return View["_list", parameters];
            };

            Post["/"] = parameters =>
            {
                long newId = 0;
                using (IDbConnection db = Config.OpenDbConnection())
                {
                    var option = new Option();
                    this.BindTo(option);
                    // Fields come from the request body through model binding; any result above
                    // zero counts as success.
                    newId = db.Insert(option);
                }
                if (newId > 0)
                {
                    parameters.succeed = true;
                    parameters.alert = string.Format("添加选项值成功！");
                }
                else
                {
                    parameters.succeed = false;
                    parameters.alert = string.Format("添加选项值失败！请再次尝试。");
                }
                return DynamicJson.Serialize(parameters);
            };

            Put["/{id}/up"] = parameters =>
            {
                int id = (int)parameters.id;
                using (IDbConnection db = Config.OpenDbConnection())
                {
                    Option option = db.SingleById<Option>(id);
                    if (option == null) return HttpStatusCode.NotFound;
                    // Weight is capped at 10000; at the cap the row is still saved unchanged and
                    // the reply is the same empty text.
                    if (option.FieldWeight < 10000)
                    {
                        option.FieldWeight++;
                    }
                    db.Update(option);
                }
                return Response.AsText("");
            };

            Put["/{id}/down"] = parameters =>
            {
                int id = (int)parameters.id;
                using (IDbConnection db = Config.OpenDbConnection())
                {
                    Option option = db.SingleById<Option>(id);
                    if (option == null) return HttpStatusCode.NotFound;
                    // Weight never goes below 0; at 0 the update leaves the value as it is.
                    if (option.FieldWeight > 0)
                    {
                        option.FieldWeight--;
                    }
                    db.Update(option);
                }
                return Response.AsText("");
            };

            Delete["/{id}"] = parameters =>
            {
                int id = (int)parameters.id;
                int res;
                using (IDbConnection db = Config.OpenDbConnection())
                {
                    // Counts deleted rows, so an unknown id gives 0 and reports failure in the
                    // JSON instead of NotFound as the up and down routes do.
                    res = db.DeleteById<Option>(id);
                }
                if (res > 0)
                {
                    parameters.succeed = true;
                    parameters.alert = string.Format("删除选项值成功！");
                }
                else
                {
                    parameters.succeed = false;
                    parameters.alert = string.Format("删除选项值失败！请再次尝试。");
                }
                return DynamicJson.Serialize(parameters);
            };
        }
    }
}
