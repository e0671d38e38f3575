/*
 * Holds a settable list of string IDs and applies no checks to its contents.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.EditorialPlaylist
{
	public class PlaylistCategoryPostObject
	{
		public List<string> Ids { get; set; }
	}
}
