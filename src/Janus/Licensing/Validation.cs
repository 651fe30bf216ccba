/*
 * Normalizes a MAC address by trimming, upper-casing and removing colons and dashes, then accepts
 * it only as exactly twelve hex digits.
 */
using System;
using System.Text.RegularExpressions;


namespace Janus.Licensing
{
    internal class Validation
    {
        private static readonly Regex HEX_MATCH = new Regex("^[0-9a-fA-F]+$");

        public static bool ValidateMacAddress(string macAddress)
        {
            var valid = macAddress != null;
            if (valid)
            {
                var normalized = NormalizeMacAddress(macAddress);
                // For example aa:bb-cc:dd:ee:ff becomes AABBCCDDEEFF, twelve hex digits, so it
                // passes; a null input is rejected before normalizing.
                valid = normalized.Length == 12 && HEX_MATCH.IsMatch(normalized);
            }
            return valid;
        }

        public static string NormalizeMacAddress(string macAddress)
        {
            var normalized = macAddress.Trim().ToUpper(); //change to uppercase
            normalized = normalized.Replace(":", ""); //strip out colons and dashes
            normalized = normalized.Replace("-", "");
            return normalized;
        }

    }
}
