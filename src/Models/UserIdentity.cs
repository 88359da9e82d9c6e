/*
 * The signed-in user as Nancy's security checks see it: a name, its claims and a CName.
 */
using System.Collections.Generic;
using Nancy.Security;

namespace SpermAnalyzerApp.Models
{
    public class UserIdentity : IUserIdentity
    {
        public string UserName { get; set; }
        public IEnumerable<string> Claims { get; set; }
        public string CName { get; set; }
    }
}
