using System.Collections.Generic;
using System.Linq;

namespace BACDoor
{
    public static class Authorization
    {
        //ordered collections
        private static readonly Dictionary<string, string> _userPasswords = new Dictionary<string, string>
            {
                {"Level1", "Level1"},
                {"Level2", "Level2"},
                {"Level3", "Level3"},
                {"Level4", "Level4"},
            };

        /// <summary>
        /// Authorize this user.
        /// Throws AuthorizationException if authorization fails.
        /// The level is position in this  << ordered >>  collection
        /// </summary>
        public static OpaqueAuthObject Authorize (string user, string pass)
        {
            // Unknown user or wrong password both throw, so callers cannot tell which one failed.
            if (!_userPasswords.ContainsKey (user) || _userPasswords[user] != pass)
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
