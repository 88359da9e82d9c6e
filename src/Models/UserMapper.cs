using System;
using System.Linq;
using Nancy.Authentication.Forms;
using Nancy.Security;
using ServiceStack.OrmLite;

namespace SpermAnalyzerApp.Models
{
    public class UserMapper : IUserMapper
    {
        public UserMapper()
        {
        }

        public IUserIdentity GetUserFromIdentifier(Guid identifier, Nancy.NancyContext context)
        {
            User user;
            using (var db = Config.OpenDbConnection())
            {
                user = db.Single<User>(new { Identifier = identifier });
            }
            if (user == null) 
            {
                return null;
            }
            return new UserIdentity
                {
                    CName = user.Cname,
                    UserName = user.Username,
                    Claims = user.IsSuper ? new[] { "Admin", "Member" } : new[] { "Member" },
                };

        }

        public static Guid? ValidateUser(string username, string password)
        {
            User user;

            using (var db = Config.OpenDbConnection())
            {
                user = db.Single<User>(new { Username = username, Password = password });
            }
            if (user == null)
            {
                return null;
            }

            return user.Identifier;
        }
    }
}
