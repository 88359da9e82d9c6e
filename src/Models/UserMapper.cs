/*
 * Loads users from the database for Nancy forms authentication, and creates and checks salted
 * PBKDF2 password hashes. ValidateUser finds a user by name and returns the stored identifier only
 * when the password matches. GetUserFromIdentifier later turns that identifier back into an
 * identity with claims. Stored passwords are the prefix followed by base64 of a 16-byte salt and
 * then a 32-byte hash.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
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
            // Super users get both Admin and Member claims, and everyone else gets only Member.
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
                user = db.Single<User>(new { Username = username });
            }
            // An unknown user, a wrong password and a stored value without the hash prefix all
            // give the same null result.
            if (user == null || !VerifyPassword(password, user.Password))
            {
                return null;
            }

            return user.Identifier;
        }

        const string HashPrefix = "pbkdf2:";

        /// <summary>A random salt and the PBKDF2 hash of the password, in the form stored in User.Password.</summary>
        public static string HashPassword(string password)
        {
            if (password == null)
                return null;
            var salt = RandomNumberGenerator.GetBytes(16);
            // The 16 salt bytes plus 32 hash bytes make 48 bytes, which encode to 64 base64
            // characters after the prefix.
            return HashPrefix + Convert.ToBase64String(salt.Concat(Pbkdf2(password, salt)).ToArray());
        }

        public static bool IsHashed(string storedPassword)
        {
            return storedPassword != null && storedPassword.StartsWith(HashPrefix);
        }

        static bool VerifyPassword(string password, string storedPassword)
        {
            if (password == null || !IsHashed(storedPassword))
                return false;
            var bytes = Convert.FromBase64String(storedPassword.Substring(HashPrefix.Length));
            // The first 16 decoded bytes are the salt and the rest is the expected hash. The
            // fixed-time comparison keeps its timing independent of where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(Pbkdf2(password, bytes.Take(16).ToArray()), bytes.Skip(16).ToArray());
        }

        static byte[] Pbkdf2(string password, byte[] salt)
        {
            // Uses 100000 iterations of SHA-256 and produces 32 bytes. Changing any of these stops
            // existing stored hashes from verifying.
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
        }
    }
}
