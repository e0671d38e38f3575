/*
 * String helpers for matching artist names: accent stripping, slugs and removal of punctuation.
 * GetArtistVariations expands one name into spelling variants by applying each rewrite to every
 * variant built so far, while LooksLikeSpecifiedArtist compares two names after collapsing both to
 * one form through NormalizeArtistName. Both rest on RemoveAccent and RemoveSpecialCharacters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Sony.Norraro.Utility
{
    public static class TextUtility
    {
        public static string GenerateSlug(string text)
        {
            // "Beyoncé & Jay-Z" gives "beyonce-jay-z"; letters with no ASCII base after accent
            // removal, such as ß, also become hyphens.
            var slug = Regex.Replace(RemoveAccent(text ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-");
            return slug.Trim('-');
        }

        public static string RemoveAccent(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            // FormD splits é into e plus a combining mark; the marks are dropped and FormC
            // recomposes what is left.
            var decomposed = text.Normalize(NormalizationForm.FormD);
            var withoutMarks = decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray();
            return new string(withoutMarks).Normalize(NormalizationForm.FormC);
        }

        public static string RemoveSpecialCharacters(string text)
        {
            return new string((text ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray());
        }

        public static IEnumerable<string> GetArtistVariations(string artist)
        {
            var variations = new List<string> { artist, RemoveAccent(artist) };
            // Each step reads a ToList snapshot and appends its rewrite of every entry, so the
            // list doubles per step, up to 32 entries before the final Distinct.
            variations.AddRange(variations.ToList().Select(a => Regex.Replace(RemoveSpecialCharacters(a), "\\s+", " ").Trim()));
            variations.AddRange(variations.ToList().Select(a => Regex.Replace(a, "\\s+&\\s+", " and ")));
            // Needs whitespace on both sides, so "and" inside a word such as "Sandy" is left
            // alone.
            variations.AddRange(variations.ToList().Select(a => Regex.Replace(a, "\\s+and\\s+", " & ", RegexOptions.IgnoreCase)));
            variations.AddRange(variations.ToList().Select(a => Regex.Replace(a, "^the\\s+", string.Empty, RegexOptions.IgnoreCase)));

            return variations.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        public static bool LooksLikeSpecifiedArtist(this string candidate, string artist)
        {
            var normalizedCandidate = NormalizeArtistName(candidate);
            // An empty normalised candidate never matches, not even an empty artist.
            return normalizedCandidate.Length > 0 && normalizedCandidate == NormalizeArtistName(artist);
        }

        private static string NormalizeArtistName(string artist)
        {
            // "The " is stripped before & becomes "and": "The Mamas & The Papas" and "mamas and
            // the papas" both end as "mamasandthepapas".
            var normalized = Regex.Replace(RemoveAccent(artist ?? string.Empty).ToLowerInvariant(), "^the\\s+", string.Empty).Replace("&", "and");
            return RemoveSpecialCharacters(normalized).Replace(" ", string.Empty);
        }
    }
}
