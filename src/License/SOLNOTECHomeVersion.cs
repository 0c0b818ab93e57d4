using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Caches the control system's firmware version once a query succeeds. All cached state is
    /// guarded by _lock.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static int major;
        private static int minor;
        private static int tryTimes;
        private static readonly object _lock = new object();

        private static string homeVersion = string.Empty;

        /// <summary>
        /// Return the home version identifier as a string.
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke("SOLNOTEC.Version()");
            // The query runs under the lock, so concurrent callers do not make more than three
            // attempts.
            lock (_lock) { queryHome(); return homeVersion; }
        }

        /// <summary>
        /// Return whether the home version is at least as new as the given, or return
        /// the given unknown value if we cannot run the query or cannot parse the result.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTEC.Version({major}, {minor})");
            lock (_lock)
            {
                queryHome();
                // An empty version means the query failed or did not match, so the caller's
                // fallback is returned.
                if (homeVersion == string.Empty) { return unknown; }
                // For example, home version 2.8 passes for (2, 5) and (1, 9) but fails for (3, 0).
                return (SOLNOTECHomeVersion.major > major) || ((SOLNOTECHomeVersion.major == major) && (SOLNOTECHomeVersion.minor >= minor));
            }
        }

        /// <summary>
        /// Send the "HomeVersion" command to the control system, up to three times, in an attempt
        /// to discover the home's version string (a.k.a. firmware).
        /// </summary>
        private static void queryHome()
        {
            // After three failed attempts the query is never repeated, and later calls return the
            // unknown fallback.
            if ((homeVersion != string.Empty) || (tryTimes >= 3)) { return; }
            tryTimes += 1;
            onConsole?.Invoke($"SOLNOTEC.QueryHome({tryTimes})");
            try
            {
                string response = string.Empty;
                const string command = "HomeVersion";
                bool answered = CrestronConsole.SendControlSystemCommand(command, ref response);
                Match matches = matchVersion(response);
                onConsole?.Invoke($"SOLNOTEC.QueryHome(query={answered} match={matches.Success}");
                if (!matches.Success) { return; }
                // Group 1 is the text between the prefix and the first comma. Major and minor are
                // the first dotted number after it, so "12.3.4" gives major 12 and minor 3.
                major = int.Parse(matches.Groups[2].Value);
                minor = int.Parse(matches.Groups[3].Value);
                homeVersion = matches.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTEC.QueryHome", e);
            }
        }

        private static Match matchVersion(string text)
        {
            onConsole?.Invoke("SOLNOTEC.Matches");
            Match m = Match.Empty;
            // The prefixes are tried in order and the first match is used. A null response counts
            // as empty and does not match.
            string[] prefix = new string[] { "Version\r\n", "firmware\r\n" };
            foreach (string p in prefix)
            {
                m = Regex.Match(text == null ? string.Empty : text, Regex.Escape(p) + "([^ ,]*),.*?(\\d+)\\.(\\d+)");
                if (m.Success) { break; }
            }
            return m;
        }
    }
}
