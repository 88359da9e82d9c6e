using System;

namespace SpermAnalyzerApp.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Cname { get; set; }
        public bool IsSuper { get; set; }
        /// <summary>What the sign-in cookie carries: each user has his own.</summary>
        public Guid Identifier { get; set; } = Guid.NewGuid();
    }
}
