/*
 * Turns raw pet names into short display strings that are at most ten characters long.
 */
using System.Text;

namespace CozyPet;

internal static class PetNames
{
    public const int MaxLen = 10;

    public static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        var t = s.Trim();
        for (int i = 0; i < t.Length; i++)
        {
            var ch = t[i];
            if (char.IsControl(ch) || char.IsSurrogate(ch) || ch == '<' || ch == '>') continue;
            sb.Append(ch);
            // For "  Mr Fluffy Pants ", the ten characters kept are "Mr Fluffy ", and the final
            // trim returns "Mr Fluffy".
            if (sb.Length >= MaxLen) break;
        }
        return sb.ToString().Trim();
    }
}
