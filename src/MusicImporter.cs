/*
 * Defines the placeholder keys that MusicCollection replaces with track, artist, album, title and
 * year values in rename and folder patterns.
 */
namespace MusicImporter
{
    internal static class MusicImporter
    {
        public const string KEY_TRACK = "<track>";
        public const string KEY_2TRACK = "<2track>";
        public const string KEY_ARTIST = "<artist>";
        public const string KEY_ALBUM = "<album>";
        public const string KEY_TITLE = "<title>";
        public const string KEY_YEAR = "<year>";
        public const string KEY_2YEAR = "<2year>";
    }
}
