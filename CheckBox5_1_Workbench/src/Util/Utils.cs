using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CheckBox5_1_Workbench.Util
{
    /// <summary>
    /// Small helpers shared by the windows, the database layer and the device communication.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// One character per byte (ISO-8859-1), so GetString and GetBytes are exact inverses for
        /// any byte array, e.g. a stored password hash.
        /// </summary>
        private static readonly Encoding _byteEncoding = Encoding.GetEncoding(28591);

        /// <summary>
        /// Characters a transponder name may hold besides letters and digits.
        /// </summary>
        private const string TallyNameChars = " #+-.*:";

        /// <summary>
        /// Alphabet of the admin-password reset codes (no 0/O, 1/I to avoid misreading).
        /// </summary>
        private const string CodeChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const int CodeLength = 8;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static void EnsurePathExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static byte[] GetMd5ByteArr(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        public static string GetString(byte[] bytes)
        {
            return _byteEncoding.GetString(bytes);
        }

        public static byte[] GetBytes(string text)
        {
            return _byteEncoding.GetBytes(text);
        }

        /// <summary>
        /// True when both arrays hold the same bytes; a missing array equals nothing.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Checks the password and its repetition; gives the MD5 hash to store, or null with the
        /// reason in errorMsg.
        /// </summary>
        public static byte[]? ComparePasswords(string password1, string password2, ref string errorMsg)
        {
            if (string.IsNullOrEmpty(password1))
            {
                errorMsg = CbLanguage.CbLanguage.GetText("ErrorPasswordEmpty");
                return null;
            }
            if (password1 != password2)
            {
                errorMsg = CbLanguage.CbLanguage.GetText("ErrorPasswordsNotEqual");
                return null;
            }
            errorMsg = string.Empty;
            return GetMd5ByteArr(password1);
        }

        /// <summary>
        /// Encrypts the SQL-server password for config.xml with the machine's data protection
        /// (readable only on this computer); "" stays "".
        /// </summary>
        public static string EnryptData(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string DecryptData(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// A path on a mapped network drive as \\server\share\...; other paths are returned as
        /// they are.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
            {
                return path;
            }

            string drive = path.Substring(0, 2);
            StringBuilder remoteName = new StringBuilder(512);
            int length = remoteName.Capacity;
            if (WNetGetConnection(drive, remoteName, ref length) != 0)
            {
                return path;
            }
            return remoteName.ToString().TrimEnd('\\') + path.Substring(2);
        }

        public static bool IsBitSet(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        public static byte BitSet(byte value, int bit)
        {
            return (byte)(value | (1 << bit));
        }

        /// <summary>
        /// Makes a name writable to a transponder: umlauts and ß spelled out, accents dropped,
        /// any other character outside letters, digits and " #+-.*:" removed.
        /// </summary>
        public static string ReplaceSpecialCharacters(string text)
        {
            string replaced = text.Replace("Ä", "AE").Replace("Ö", "OE").Replace("Ü", "UE")
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "SS");

            StringBuilder sb = new StringBuilder();
            foreach (char c in replaced.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || TallyNameChars.IndexOf(c) >= 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A new random challenge for the admin-password reset, shown to the customer.
        /// </summary>
        public static string GenerateClientCode()
        {
            byte[] random = new byte[CodeLength];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            return new string(random.Select(b => CodeChars[b % CodeChars.Length]).ToArray());
        }

        /// <summary>
        /// The service answer to a challenge. How it is derived is not in this code, and this
        /// program makes none: it always refuses, so no reset code is ever accepted.
        /// </summary>
        public static string GenerateTORVEDEXCode(string clientCode)
        {
            throw new NotSupportedException("This build makes no service codes.");
        }

        /// <summary>
        /// Operating system and runtime facts for the error report.
        /// </summary>
        public static string GetSystemInformation()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("System information");
            sb.AppendLine(string.Format("Time: {0:yyyy-MM-dd HH:mm:ss zzz}", DateTime.Now));
            sb.AppendLine(string.Format("Machine: {0}", Environment.MachineName));
            sb.AppendLine(string.Format("User: {0}", Environment.UserName));
            sb.AppendLine(string.Format("OS: {0}", Environment.OSVersion));
            sb.AppendLine(string.Format("64-bit OS: {0}, 64-bit process: {1}", Environment.Is64BitOperatingSystem, Environment.Is64BitProcess));
            sb.AppendLine(string.Format("CLR: {0}", Environment.Version));
            sb.AppendLine(string.Format("Processors: {0}", Environment.ProcessorCount));
            sb.AppendLine(string.Format("Culture: {0} / UI {1}", CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name));
            sb.AppendLine(string.Format("Program folder: {0}", AppDomain.CurrentDomain.BaseDirectory));
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                sb.AppendLine(string.Format("Drive {0} ({1}): {2} MB free of {3} MB", drive.Name, drive.DriveType,
                    drive.AvailableFreeSpace / (1024 * 1024), drive.TotalSize / (1024 * 1024)));
            }
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Every property of every instance of the WMI class, e.g. "Win32_Processor".
        /// </summary>
        public static string GetDeviceInformation(string wmiClass)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(wmiClass);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
            {
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    foreach (PropertyData property in obj.Properties)
                    {
                        sb.AppendLine(string.Format("{0}: {1}", property.Name, property.Value));
                    }
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }
    }
}
