/*
 * Holds the descriptive fields for one track, each starting empty.
 */
namespace LastFMPPC
{
	public class Metadata
	{
		public string Artist = "";
		public string Track = "";
		public string TrackDuration = "";
		public string Album = "";
		public string AlbumUrl = "";
	}
}
