/*
 * Stores string values under one section of a per-user INI file through the Win32 profile-string
 * functions. Every public method calls InitIni first, which picks the folder, file and section
 * from WebBoardForm.Country and creates the file if it is missing, so each read and write targets
 * the location for the current Country. The static initializers give the location used when
 * Country is not 1, and that is what cookiePath reads until one of the methods has run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WebBoardWindow
{
    class ZenvotecCookie
    {
        public static string cookiePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\noosphere\\";
        private static string cookiePathName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\noosphere\\cookie.dat";
        private static string cookieSection = "NoosphereCookie";

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
            string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string defVal, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string defVal, Byte[] retVal, int size, string filePath);

        /// <summary>
        /// Errors while creating the folder or file are only logged; the caller's profile call then
        /// goes ahead against whatever path exists.
        /// </summary>
        private static void InitIni()
        {
            if (WebBoardForm.Country == 1)
            {
                cookiePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\zenvotec\\";
                cookiePathName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\zenvotec\\cookie.dat";
                cookieSection = "ZenvotecCookie";
            }
            else
            {
                cookiePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\noosphere\\";
                cookiePathName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\noosphere\\cookie.dat";
                cookieSection = "NoosphereCookie";
            }

            try
            {
                if (!File.Exists(cookiePathName))
                {
                    Directory.CreateDirectory(cookiePath);
                    File.CreateText(cookiePathName).Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public static void IniWriteValue(string key, string iValue)
        {
            InitIni();
            WritePrivateProfileString(cookieSection, key, iValue, cookiePathName);
        }

        public static string IniReadValue(string key)
        {
            InitIni();
            var temp = new StringBuilder(255);
            // 255 is the buffer size in characters, including the terminating null, so a longer
            // stored value comes back truncated. A missing key or file yields the empty default.
            GetPrivateProfileString(cookieSection, key, "", temp, 255, cookiePathName);
            return temp.ToString();
        }

        public static void IniDeleteValue(string key)
        {
            InitIni();
            // Passing an empty value rather than null leaves the key in the file with nothing
            // after the equals sign, so IniReadValue then returns "" just as it does for a missing
            // key.
            WritePrivateProfileString(cookieSection, key, "", cookiePathName);
        }
    }
}
