using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BACDoor
{
    public static class Authorization
    {
        //ordered collections
        // Each password is kept only as a hash, set in the program's configuration
        // ("PasswordHash.<user>"); a user with no hash there cannot log in.
        private static readonly Dictionary<string, string> _userPasswords = new Dictionary<string, string>
            {
                {"Level1", ConfigurationManager.AppSettings["PasswordHash.Level1"]},
                {"Level2", ConfigurationManager.AppSettings["PasswordHash.Level2"]},
                {"Level3", ConfigurationManager.AppSettings["PasswordHash.Level3"]},
                {"Level4", ConfigurationManager.AppSettings["PasswordHash.Level4"]},
            };

        /// <summary>
        /// PBKDF2 (SHA-256, 10000 rounds, salt "BACDoor/" + user) of the password, 32 bytes in Base64.
        /// </summary>
        private static string PasswordHash (string user, string pass)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes (pass, Encoding.UTF8.GetBytes ("BACDoor/" + user), 10000, HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String (pbkdf2.GetBytes (32));
            }
        }

        /// <summary>
        /// Authorize this user.
        /// Throws AuthorizationException if authorization fails.
        /// The level is position in this  << ordered >>  collection
        /// </summary>
        public static OpaqueAuthObject Authorize (string user, string pass)
        {
            // Unknown user or wrong password both throw, so callers cannot tell which one failed.
            if (!_userPasswords.ContainsKey (user) || _userPasswords[user] != PasswordHash (user, pass ?? ""))
            {
                throw new AuthorizationException ();
            }

            // The level is the user's 1-based position in the dictionary. For example, with four
            // entries, walking from the end gives Level4 the value 4 and Level1 the value 1.
            int level = _userPasswords.Count + 1;
            // This relies on the dictionary enumerating in insertion order.
            foreach (string key in _userPasswords.Keys.Reverse ())
            {
                level--;
                if (key == user)
                {
                    break;
                }
            }
            return new OpaqueAuthObject (level);
        }
    }

    /// <summary>
    /// Exception thrown when an authorization fails
    /// </summary>
    public class AuthorizationException : System.Exception
    {
        public AuthorizationException ()
        {
        }
    }

    /// <summary>
    /// Holds only a numeric access level. A higher number means a later entry in the user table.
    /// </summary>
    public class OpaqueAuthObject
    {
        public OpaqueAuthObject (int level)
        {
            AuthLevel = level;
        }

        public int AuthLevel
        {
            get;
            set;
        }
    }
}
