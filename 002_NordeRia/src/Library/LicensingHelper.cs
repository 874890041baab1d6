/*
 * Checks a license key by regenerating the expected key from the machine name, user name and date,
 * then comparing the two. GenerateKey builds a salt string from one code-point table and marks the
 * user as internal when the user name contains a string built from the second table. It passes
 * these to CreateCompositeSeed, which sums character codes and, for non-internal users, a date
 * term into an int. That int seeds System.Random, which picks the key's length and characters, so
 * equal inputs give an equal key on the same runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NordeRia.Library
{
    public class LicensingHelper
    {
        //This is stored as Hex in Encoding Ascii.mime
        private static int[] SALT = new int[] { 0x50, 0x4C, 0x41, 0x43, 0x45, 0x48, 0x4F, 0x4C, 0x44, 0x45, 0x52 };

        //stored as hex in Encoding Ascii.mime
        private static List<int[]> INTERNAL = new List<int[]>() {new int[]{0x6A, 0x61, 0x6E, 0x65, 0x2E, 0x64, 0x6F, 0x65},new int[]{0x6A, 0x6F, 0x68, 0x6E, 0x2E, 0x72, 0x6F, 0x65}};

        /// <summary>
        /// Both keys are trimmed and then compared case-sensitively. isInternal is reported whether
        /// or not the key matches, and a null key throws on Trim.
        /// </summary>
        public static bool ValidateKey(string key, string machineName, string userName, DateTime date, out bool isInternal)
        {
            return GenerateKey(machineName, userName, date, out isInternal).Trim() == key.Trim();
        }

        private static string GenerateKey(string machineName, string userName, DateTime date, out bool isInternal)
        {
            StringBuilder temp = new StringBuilder();
            // Each table entry is cast directly to a char, so the salt has one character per
            // entry.
            foreach(int i in SALT)
            {
                temp.Append((char)i);
            }
            string salt = temp.ToString();
            
            isInternal = false;
            int key;
            // The first table string found inside userName sets isInternal and ends the search.
            // This test is case-sensitive, although the seed later uses the lowercased name.
            foreach (int[] tempKey in INTERNAL)
            {
                temp = new StringBuilder();
                foreach(int i in tempKey)
                {
                    temp.Append((char)i);
                }
                string tempUserName = temp.ToString();
                if (userName.Contains(tempUserName))
                {
                    isInternal = true;
                    break;
                }
            }

            // Internal users get a seed without the date term, so their key stays the same from
            // date to date.
            if (isInternal)
            {
                key = CreateCompositeSeed(machineName.ToLower(), userName.ToLower(), null, salt);
            }
            else
            {
                key = CreateCompositeSeed(machineName.ToLower(), userName.ToLower(), date, salt);
            }

            // A Random built from the same seed repeats the same sequence, which lets ValidateKey
            // rebuild the key.
            Random random = new Random(key);
            StringBuilder sb = new StringBuilder();

            string digits = @"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*";
            // The upper bound of Next is exclusive, so keys are 10 to 17 characters long, each
            // drawn from the 70-character alphabet above.
            int size = random.Next(10, 18);
            for (int i = 0; i < size; i++)
            {
                int index = random.Next(digits.Length);
                sb.Append(digits[index]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds the UTF-16 code of every character in the trimmed, lowercased machine and user
        /// names and in the salt, plus half the date's ticks cast to int. For example, machine "ab"
        /// and user "c" add 97+98+99 = 294 before the date and salt terms. Casting the long to int
        /// keeps only its low 32 bits in an unchecked context.
        /// </summary>
        private static int CreateCompositeSeed(string machineName, string userName, DateTime? date, string salt)
        {
            int seed = 0;
            string str = machineName.Trim().ToLower();
            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                seed += Convert.ToInt16(ch);
            }
            str = userName.Trim().ToLower();
            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                seed += Convert.ToInt16(ch);
            }
	        if (date.HasValue)
	        {
		        seed += (int)(date.Value.Ticks / 2);
	        }
            str = salt;
            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                seed += Convert.ToInt16(ch);
            }
            return seed;
        }
    }
}
