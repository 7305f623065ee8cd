using System;

namespace AlnoTro.Utilities;
public static class Util
{
    /// <summary>
    /// Determines whether the specified character is an English vowel (a, e, i, o, u, y).
    /// </summary>
    public static bool IsVowel(this char c)
    {
        // Convert to lower case to simplify the switch statement.
        switch (char.ToLowerInvariant(c))
        {
            // y always counts as a vowel here.
            case 'a':
            case 'e':
            case 'i':
            case 'o':
            case 'u':
            case 'y':
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Determines whether the given word begins with a vowel (based on IsVowel(char)).
    /// </summary>
    public static bool BeginsWithVowel(this string s)
    {
        // Null or empty input does not begin with a vowel, so it gets "a".
        if (string.IsNullOrEmpty(s))
            return false;

        return IsVowel(s[0]);
    }

    /// <summary>
    /// Chooses "a" or "an" based on whether the following word begins with a vowel.
    /// </summary>
    public static string ChooseIndefiniteArticle(this string followingWord)
    {
        // Decided by the first letter alone, so "apple" gives "an" and "tree" gives "a".
        return followingWord.BeginsWithVowel()
            ? "an"
            : "a";
    }
}
