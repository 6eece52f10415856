/*
 * Computes a file's CRC32, MD5, SHA1 or SHA256 checksum as a string, with one static method per
 * algorithm. Each method returns an empty string when the file does not exist or when opening or
 * hashing throws, printing the exception message only if verbose is set. Callers therefore treat
 * an empty result as the only sign of failure. Files are opened read-only with FileShare.Read, so
 * other readers may hold the file open at the same time.
 */
using System;
using System.IO;

namespace Intel.checksum
{
    public class Tools
    {
        public static string CalculateFileCrc32Hash(string filePath, bool verbouse)
        {
            string strHash = string.Empty;
            if (!File.Exists(filePath))
                return strHash;
            try
            {
                CRC32 crc32 = new CRC32();
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The text form is whatever the CRC32 result's ToString produces, unlike the
                    // hex formatting of the other three methods.
                    strHash = crc32.ComputeHash(fs).ToString();
                }
            }
            catch (Exception ex)
            {
                if (verbouse)
                {
                    Console.WriteLine("CalculateFileCrc32Hash error: " + ex.Message);
                }
            }
            return strHash;
        }
        public static string CalculateFileMD5Hash(string filePath, bool verbouse)
        {
            string strHash = string.Empty;
            if (!File.Exists(filePath))
                return strHash;
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    md5.ComputeHash(fs);
                    // BitConverter gives dash-separated pairs such as '0A-1B', so removing the
                    // dashes and lowercasing yields '0a1b'; a full MD5 digest becomes 32 hex
                    // characters.
                    strHash = BitConverter.ToString(md5.Hash).Replace("-", "").Replace("==", "").ToLower();
                }
            }
            catch (Exception ex)
            {
                if (verbouse)
                {
                    Console.WriteLine("CalculateFileMD5Hash error: " + ex.Message);
                }
            }
            return strHash;
        }

        public static string CalculateFileSHA1Hash(string filePath, bool verbouse)
        {
            string strHash = string.Empty;
            if (!File.Exists(filePath))
                return strHash;
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider())
                {
                    sha1.ComputeHash(fs);
                    // Same hex form as MD5, giving 40 characters for the 20-byte SHA1 digest.
                    strHash = BitConverter.ToString(sha1.Hash).Replace("-", "").ToLower();
                }
            }
            catch (Exception ex)
            {
                if (verbouse)
                {
                    Console.WriteLine("CalculateFileSHA1Hash error: " + ex.Message);
                }
            }
            return strHash;
        }

        public static string CalculateFileSHA256Hash(string filePath, bool verbouse)
        {
            string strHash = string.Empty;
            if (!File.Exists(filePath))
                return strHash;
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed())
                {
                    sha256.ComputeHash(fs);
                    // Same hex form, giving 64 characters for the 32-byte SHA256 digest.
                    strHash = BitConverter.ToString(sha256.Hash).Replace("-", "").ToLower();
                }
            }
            catch (Exception ex)
            {
                if (verbouse)
                {
                    Console.WriteLine("CalculateFileSHA256Hash error: " + ex.Message);
                }
            }
            return strHash;
        }

    }
}
