/*
 * Turns text into Base64 of its UTF-8 bytes and back; Encode returns null for null, and Decode
 * returns null or empty input as given.
 */
using System;
using System.Text;

namespace CalroRo.Helpers
{
    public class CryptoHelper
    {
        public static string Encode(string value)
        {
            if (value == null)
                return null;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
