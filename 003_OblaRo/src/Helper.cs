/*
 * Holds stateless utilities: Base64 encoding of UTF-8 text, a blocking delay, formatting and
 * conversion of byte counts, and checks of names and paths for forbidden characters.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OblaRo
{
    static class Helper
    {
        const long OneKb = (1024);
        const long OneMb = OneKb * 1024;
        const long OneGb = OneMb * 1024;
        const long OneTb = OneGb * 1024;

        /// <summary>
        /// Encodes UTF8 string to base64
        /// </summary>
        /// <param name="plainText">Text to be encoded</param>
        /// <returns>Base64 encoded string</returns>
        public static string Base64EncodeUTF8(string plainText)
        {
            // Null and empty input both give an empty string instead of an exception.
            if (!string.IsNullOrEmpty(plainText))
            {
                var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
                return System.Convert.ToBase64String(plainTextBytes);
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Blocks the current thread for the given time
        /// </summary>
        /// <param name="time">Time to be delayed</param>
        public static void DelayForMiliseconds(int time)
        {
            using (BlockingCollection<string> _delayedCalls = new BlockingCollection<string>())
            {
                string t = null;
                // Nothing is ever added to the collection, so TryTake waits the whole timeout and
                // returns false. A time of -1 waits forever, and any other negative value throws
                // ArgumentOutOfRangeException.
                _delayedCalls.TryTake(out t, time);
            }
        }

        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB", "PB" };
            int i;
            double dblBytes = bytes;

            // Divides by 1024 while the value is at least 1 KB. Example: 1536 sets dblBytes to
            // 1.5, i to 1 and bytes to 1, giving "1.5 KB". Negative input never enters the loop
            // and stays in bytes.
            for (i = 0; i < Suffix.Length && bytes >= OneKb; i++, bytes /= OneKb)
            {
                dblBytes = bytes / (double)OneKb;
            }

            return string.Format("{0:0.##} {1}", dblBytes, Suffix[i]);
        }

        public static double ConvertBytes(long bytes, int decimals = 0)
        {
            // Converts to binary gigabytes. Math.Round rounds halves to even, so 2.5 GiB with no
            // decimals gives 2.
            return Math.Round(bytes / (double)OneGb, decimals);
        }

        public static bool IsLegalName(string name)
        {
            if (name == null)
            { return false; }

            // An empty string passes; only null and the listed characters fail.
            if (name.Contains('\\') || name.Contains('/') || name.Contains(':') || name.Contains('?') || name.Contains('"') || name.Contains('<') || name.Contains('>') || name.Contains('|') || name.Contains('*'))
                return false;

            return true;
        }
        public static bool IsLegalPath(string name)
        {
            if (name == null)
            { return false; }

            // Unlike names, paths may contain backslashes, but any ".." is rejected, even inside a
            // segment such as "a..b".
            if (name.Contains("..") || name.Contains('/') || name.Contains(':') || name.Contains('?') || name.Contains('"') || name.Contains('<') || name.Contains('>') || name.Contains('|') || name.Contains('*'))
                return false;

            return true;
        }

    }
}
