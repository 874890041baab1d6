/*
 * Signs a user in against the Hub database and keeps the signed-in user in static state that the
 * whole process shares. Authenticate first counts repeated sign-in attempts under the same typed
 * name, and on the third repeat it marks that account locked. It then reads the account row,
 * checks the password with HashMatch, and on success stores the user and calls Team.Current.Load,
 * which reads HubConnection.User. Every call that does not return true ends by trying to record
 * the typed name as a failed attempt. Errors are shown in message boxes and are not passed to the
 * caller.
 */
using System;
using System.Windows;
using System.Security.Cryptography;

namespace NordeRia.Library.Hub
{
    /// <summary>
    /// Authenticate fills this with the row's Id and the user name exactly as typed.
    /// </summary>
    internal class User
    {
        public int Id { get; internal set; }

        public string Name { get; internal set; }
    }

    public class HubConnection
    {
        /// <summary>
        /// Null while no one is signed in; only a successful Authenticate sets it and LogOut clears
        /// it.
        /// </summary>
        static User _User;

        /// <summary>
        /// Returns _User, or null when signed out; Team.Load reads its Id, so it must be set before
        /// that call.
        /// </summary>
        internal static User User
        {
            get
            {
                if (_User == null)
                {
                    return null;
                }

                return _User;
            }
        }

        public static void LogOut()
        {
            // _LastUser is kept, so the next attempt under the same name still counts as a repeat.
            _User = null;
            _AuthAttempts = 0;
        }

        /// <summary>
        /// Counts SignIn calls that repeat _LastUser; for "ann" the first call stores the name with
        /// 0, the next two raise it to 1 and 2, and the fourth reaches 3 and locks the account.
        /// </summary>
        static int _AuthAttempts = 0;
        static string _LastUser = string.Empty;
      
        public static bool Authenticate(string Username, string Password, string Navigation, string HeaderText)
        {
            try
            {
                // Names match after trimming and ignoring case, so "Ann " repeats "ann"; a new
                // name or any Navigation other than "SignIn" restarts the count.
                if (Username.Trim().Equals(_LastUser.Trim(), StringComparison.InvariantCultureIgnoreCase) && Navigation == "SignIn")
                {
                    _AuthAttempts += 1;

                    if (_AuthAttempts >= 3)
                    {
                        using (DataStore ds = DataStore.Create())
                        {
                            // The lower-cased name has its single quotes doubled so it stays
                            // inside the SQL string literal.
                            ds.Select("UPDATE Users SET IsLockedOut=1 WHERE LOWER(Username)='{0}';", Username.ToLower().Replace("'", "''"));
                        }

                        // The catch below only shows this message; execution goes on to the
                        // database check, which refuses the account if IsLockedOut is now set.
                        throw new Exception("User is locked out; See admin.");
                    }
                }
                else
                {
                    _AuthAttempts = 0;
                    _LastUser = Username;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // authenticate user against the database
            try
            {
                using (DataStore ds = DataStore.Create())
                {
                    // Reads at most the first row for the lower-cased name among IsWithTALTETRA
                    // users; PasswordExpired is 1 when the current hash was stored in
                    // UserPasswords 90 or more days ago.
                    DataReader dr = ds.Select("SELECT Id, PasswordHash, IsLockedOut, RequiresPasswordChange, (SELECT 1 FROM UserPasswords WHERE UserPasswords.UserId = Users.Id AND UserPasswords.PasswordHash = Users.PasswordHash AND DATEDIFF(day, UserPasswords.DateCreated, GETDATE())>=90) AS PasswordExpired FROM Users WITH (NOLOCK) WHERE LOWER(Username)='{0}' AND IsWithTALTETRA=1;", Username.ToLower().Replace("'", "''"));
                    if (dr.HasRows && dr.Read())
                    {
                        // A missing Id becomes -1 and fails the check below; missing lock or
                        // change flags default to true, which refuses sign-in.
                        int UserId = dr["Id"].AsInt(-1);
                        string Hash = dr["PasswordHash"].AsString(string.Empty.Trim());
                        bool IsLockedOut = dr["IsLockedOut"].AsBool(true);
                        bool RequiresPasswordChange = dr["RequiresPasswordChange"].AsBool(true) || dr["PasswordExpired"].AsInt(0) == 1;

                        // Lock and expiry are checked only after the password matches, so a wrong
                        // password gets no lock message and falls through to the failed-attempt
                        // insert.
                        if (UserId > 0 && !string.IsNullOrEmpty(Hash) && HashMatch(Password, Hash))
                        {
                            if (IsLockedOut)
                            {
                                throw new Exception("User is locked out; See admin.");
                            }
                            else if (RequiresPasswordChange)
                            {
                                throw new Exception("Password expired; See admin.");
                            }

                            // _User must be set before Team.Current.Load, because Load looks up
                            // HubConnection.User.Id.
                            _AuthAttempts = 0;
                            _User = new User { Id = UserId, Name = Username };
                            Team.Current.Load();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                MessageBox.Show(ex1.Message);
            }

            try
            {
                using (DataStore ds = DataStore.Create())
                {
                    // Stores the name with its original case and the local time in the sortable
                    // "s" format.
                    ds.Insert("INSERT INTO UserFailedAuths (TypedUsername, Timestamp) VALUES ('{0}', '{1}');", Username.Replace("'", "''"), DateTime.Now.ToString("s"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            
            return false;
        }

        /// <summary>
        /// The stored Base64 string holds a 16-byte salt and then 20 bytes of PBKDF2 output made
        /// with 10,000 iterations; the password is hashed again with that salt and compared byte by
        /// byte, stopping at the first difference. A value that decodes to fewer than 36 bytes
        /// throws, and Authenticate's catch shows the error.
        /// </summary>
        private static bool HashMatch(string Password, string Hash)
        {
            byte[] hashBytes = Convert.FromBase64String(Hash);
            byte[] salt = new byte[16];
            Array.Copy(hashBytes, 0, salt, 0, 16);
            var pbkdf2 = new Rfc2898DeriveBytes(Password, salt, 10000);
            byte[] hash = pbkdf2.GetBytes(20);
            for (int i = 0; i < 20; i++)
            {
                if (hashBytes[i + 16] != hash[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
