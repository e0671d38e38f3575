/*
 * Serializable holder for a company's name, application and related users and playlists, plus a
 * URL-style slug of the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;

namespace Sony.Norraro.Core.Buzz
{
	[Serializable]
    public class BuzzCompany
    {
        public string Name { get; set; }
        public int ApplicationID { get; set; }
        public IEnumerable<BuzzImportUser> Users { get; set; }
        public IEnumerable<EditorialPlaylistWithStats> Playlists { get; set; }

        /// <summary>
        /// Calculated on every read. Name must not be null, or ToSlug throws.
        /// </summary>
        public string SafeName => ToSlug(Name);
        
        /// <summary>
        /// Letters and digits are copied, and each run of any other characters becomes one hyphen.
        /// For example "The Rock &amp; Roll Co." becomes "The-Rock-Roll-Co-" and then
        /// "the-rock-roll-co-". Trim only strips whitespace, so leading or trailing hyphens stay.
        /// </summary>
        private string ToSlug(string text)
        {
            var str = new StringBuilder(text.Length);
            var spaceWasCut = false;
            foreach (var c in text)
            {
                if (char.IsLetterOrDigit(c))
                {
                    str.Append(c);
                    spaceWasCut = false;
                }
                else if (!spaceWasCut)
                {
                    str.Append("-");
                    spaceWasCut = true;
                }
            }

            return str.ToString().ToLowerInvariant().Trim();
        }
    }
}
