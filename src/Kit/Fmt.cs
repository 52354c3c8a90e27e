using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>Small text formatting helpers.</summary>
    public static class Fmt
    {
        /// <summary>"1 network", "3 networks", "0 networks".</summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }

        /// <summary>s, or its first max - 1 characters and "…" when it is longer than max.</summary>
        public static string Short(string s, int max)
        {
            if (s.Length <= max)
                return s;
            int keep = max - 1;
            // Never cut between the two halves of a surrogate pair (an emoji in a name, say).
            if (char.IsHighSurrogate(s[keep - 1]))
                keep--;
            return s.Substring(0, keep) + "…";
        }
    }
}
