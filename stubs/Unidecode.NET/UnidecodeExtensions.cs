// Stand-in for Unidecode.NET: string.Unidecode(), transliteration of text to ASCII.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Unidecode.NET
{
    public static class UnidecodeExtensions
    {
        /// <summary>
        /// Letters that compatibility decomposition leaves non-ASCII: Latin extras, the Cyrillic
        /// and Greek alphabets (lower case; upper case is derived), and common punctuation.
        /// </summary>
        private static readonly Dictionary<char, string> Table =
            ("ß=ss æ=ae ø=o ł=l đ=d ð=d þ=th œ=oe ħ=h ı=i ŋ=ng ĸ=k ſ=s " +
             "а=a б=b в=v г=g д=d е=e ж=zh з=z и=i к=k л=l м=m н=n о=o п=p р=r с=s т=t у=u ф=f х=kh " +
             "ц=ts ч=ch ш=sh щ=shch ъ= ы=y ь= э=e ю=yu я=ya і=i є=ye ґ=g ђ=dj ј=j љ=lj њ=nj ћ=c џ=dz " +
             "α=a β=b γ=g δ=d ε=e ζ=z η=e θ=th ι=i κ=k λ=l μ=m ν=n ξ=x ο=o π=p ρ=r σ=s ς=s τ=t υ=y " +
             "φ=f χ=ch ψ=ps ω=o ‘=' ’=' ‚=' “=\" ”=\" „=\" «=\" »=\" ‐=- ‑=- ‒=- –=- —=- −=- •=* €=EUR")
            .Split(' ')
            .ToDictionary(pair => pair[0], pair => pair.Substring(2));

        /// <summary>
        /// Marks are stripped after compatibility decomposition (é → e, ﬁ → fi, ² → 2), the table
        /// covers what does not decompose, and any other character becomes '?'.
        /// </summary>
        public static string Unidecode(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            foreach (var c in text.Normalize(NormalizationForm.FormKD))
            {
                if (c < 0x80)
                {
                    result.Append(c);
                }
                else if (Table.TryGetValue(char.ToLowerInvariant(c), out var latin))
                {
                    result.Append(char.IsUpper(c) && latin.Length > 0 ? char.ToUpperInvariant(latin[0]) + latin.Substring(1) : latin);
                }
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && !char.IsLowSurrogate(c))
                {
                    result.Append('?');
                }
            }
            return result.ToString();
        }
    }
}
