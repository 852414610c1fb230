using Microsoft.Win32;

namespace Global
{
    public static class UserAuthInfo
    {
        /// <summary>
        /// Reads the stored account from HKEY_CURRENT_USER\Software\{key} (values "UserName" and "Password").
        /// A missing key or value leaves the argument as it was.
        /// </summary>
        public static void GetAuthInfoFromRegistry(string key, ref string username, ref string password)
        {
            using (RegistryKey account = Registry.CurrentUser.OpenSubKey(@"Software\" + key))
            {
                if (account == null) return;
                username = account.GetValue("UserName") as string ?? username;
                password = account.GetValue("Password") as string ?? password;
            }
        }
    }
}
