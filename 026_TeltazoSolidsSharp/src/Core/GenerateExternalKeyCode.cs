using System;
using System.Security.Cryptography;

namespace Teltazo.SolidsSharp.Core
{
    public class GenerateExternalKeyCode
    {
        //! Generate the one time key code w/ expiring date data
        public static string GenerateCode()
        {
            // Code data as array
            int[] codeData = new int[64];

            // Fill code data w/ random numbers
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < 64; i++)
                {
                    do
                    {
                        rng.GetBytes(buffer);
                    } while (buffer[0] >= 252);
                    codeData[i] = buffer[0] % 9;
                }
            }

            int p = codeData[63]; // key code index pointer
            int intOne = codeData[62];
            int intTwo = codeData[61];

            // Current day n month from code data
            DateTime dateTime = DateTime.Now;
            int currentDay = dateTime.Day + ((intOne / 2) * 10);
            int currentMonth = dateTime.Month + ((intTwo / 2) * 10);

            // Write dates
            codeData[p++] = currentDay / 10;
            codeData[p++] = currentDay % 10;
            codeData[p++] = currentMonth / 10;
            codeData[p++] = currentMonth % 10;

            // Build code string
            string keyCode = null;
            for (int i = 0; i < 64; i++)
                keyCode += codeData[i].ToString();

            return keyCode;
        }

        //! Check if the current Key Code is valid
        public static bool IsValidCode(string keyCodeString)
        {
            // Code data as array
            int[] codeData = new int[64];

            // Parse Key Code
            for (int i = 0; i < 64; i++)
            {
                string key = keyCodeString;
                if (i < 63)
                    key = keyCodeString.Remove(i + 1);
                if (i > 0)
                    key = key.Remove(0, i);

                int code;
                Int32.TryParse(key, out code);
                codeData[i] = code;
            }

            int ptr = codeData[63]; // key code index pointer

            // Get dates from code data
            int gn_Day = codeData[ptr++]; int gt_Day = codeData[ptr++];
            int gn_Month = codeData[ptr++]; int gt_Month = codeData[ptr++];

            int date = gt_Day + 10 * gn_Day;
            int month = gt_Month + 10 * gn_Month;

            // Generate anti key code indexes
            int intOne = codeData[62];
            int intTwo = codeData[61];

            date -= (intOne / 2) * 10;
            month -= (intTwo / 2) * 10;

            // Current date n month
            DateTime dateNow = DateTime.Now;

            // Compare with current date n month
            if (dateNow.Day != date)
                return false;
            if (dateNow.Month != month)
                return false;

            // The Key Code is valid until the end of the current day
            return true;
        }
    }
}
