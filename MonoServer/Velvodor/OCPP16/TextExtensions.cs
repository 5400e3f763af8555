using System;
using System.IO;
using System.Text;

namespace Velvodor.OCPP16
{
    public static class TextExtensions
    {
        /// <summary>
        /// Fetched once and shared by every call.
        /// </summary>
        private static char[] rf = Path.GetInvalidFileNameChars();

        /// <summary>
        /// If the given Text is longer than Length, Text gets disposed at the end to meet Length Requierments
        /// </summary>
        public static string SubstringMax(this string Text, int Length)
        {
            // Null passes through as null.
            if (Text == null)
            { return null; }

            Text = Text.Trim();

            if (string.IsNullOrEmpty(Text) == false)
            {
                // Trimming comes first, so surrounding whitespace never counts toward Length. A
                // negative Length makes Substring throw; zero gives an empty string.
                return Text.Substring(0, Math.Min(Text.Length, Length));
            }
            else
            { return Text; }
        }

        /// <summary>
        /// Replaces all Unsave Characters in a given string with underscores
        /// </summary>
        public static string ReplaceInvalidChars(string filename)
        {
            StringBuilder sb = new StringBuilder(filename);
            int num = filename.IndexOfAny(rf, 0);
            if (num < 0)
            {
                return filename;
            }
            do
            {
                sb[num] = '_';
                // The search runs on the unchanged filename, whose indices still match sb because
                // each replacement swaps one character for one.
                num = filename.IndexOfAny(rf, num + 1);
            }
            while (num >= 0);

            return sb
                .Replace(' ', '_')
                .Replace('/', '_')
                .Replace('\\', '_')
                .ToString();
        }
    }
}
