using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    internal class Boolean
    {
        /// <summary>
        /// Given a string, parse it and return it as a boolean. If it cannot be parsed, return null;
        /// </summary>
        public static bool? ParseOrNull(string value)
        {
            if (value != null)
            {
                // The regex only accepts the whole lowercased text being exactly "true" or
                // "false", so padded input such as " true" returns null.
                Regex r = new Regex("^(false|true)$");
                MatchCollection mc = r.Matches(value.ToLower());
                if (mc.Count == 1)
                {
                    try
                    {
                        // bool.Parse is case-insensitive, so mixed case like "TRUE" that passed
                        // the lowercased check still parses.
                        return bool.Parse(value);
                    }
                    catch { }
                }
            }
            return null;
        }
    }
}
