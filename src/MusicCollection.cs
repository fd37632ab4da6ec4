/*
 * Loads a set of audio files with their tags, applies shared tag edits to all of them, and renames
 * or moves them using patterns filled from those tags. The constructor keeps only files whose tags
 * can be read and that carry album artist, album and title, and later calls address files by their
 * index in that kept order. GetRestructuredFilename and GetRestructuredPathname fill a pattern
 * with the keys from MusicImporter and replace unwanted characters. The three Restructure
 * overloads call them for each file and pass the result to MusicFile.MoveTo, reporting progress
 * and errors through the two handler fields.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using TagLib;

namespace MusicImporter
{
    public class MusicCollection
    {
        /// <summary>
        /// Filled once by the constructor and never added to or removed from afterwards, so an
        /// index stays tied to the same file for the object's lifetime.
        /// </summary>
        private Collection<MusicFile> _files;

        public delegate void StatusStr(string s);
        public delegate void StatusPercent(int i);

        /// <summary>
        /// Restructure invokes both handlers directly, so they need to be assigned before any
        /// Restructure call.
        /// </summary>
        public StatusStr StatusStringHandler;
        public StatusPercent StatusPercentHandler;

        public MusicCollection(string[] files)
        {
            _files = new Collection<MusicFile>();
            foreach (string file in files)
            {
                MusicFile mfile;
                try
                {
                    // Only UnsupportedFormatException is caught here, so any other exception from
                    // opening a file propagates out of the constructor and no collection is built.
                    mfile = new MusicFile(file);
                }
                catch (UnsupportedFormatException)
                {
                    continue;
                }

                // Artist here is the first album artist, so a file with only track artists is left
                // out.
                if (mfile.Album != null &&
                    mfile.Artist != null &&
                    mfile.Title != null )
                    _files.Add(mfile);
            }
        }
        
        /// <summary>
        /// Builds a new array on each call and reads the current Filename, so it reflects any moves
        /// made by Restructure.
        /// </summary>
        public string[] Files
        {
            get
            {
                string[] files = new string[_files.Count];
                uint i = 0;
                foreach(var mfile in _files)
                {
                    files[i] = mfile.Filename;
                    ++i;
                }
                return files;
            }
        }

        /// <summary>
        /// The array is new on each call but holds the same MusicFile objects, so edits made
        /// through it change the collection's files.
        /// </summary>
        public MusicFile[] MusicFiles
        {
            get
            {
                MusicFile[] files = new MusicFile[_files.Count];
                uint i = 0;
                foreach (var mfile in _files)
                {
                    files[i] = mfile;
                    ++i;
                }
                return files;
            }
        }

        /// <summary>
        /// The set methods change tags in memory only; nothing reaches disk until SaveAll, but
        /// Restructure already names files from the edited values.
        /// </summary>
        public void setArtist(string Artist)
        {
            foreach(var file in _files)
            {
                file.Artist = Artist;
            }
        }
        
        public void setYear(uint Year)
        {
            foreach(var file in _files)
            {
                file.Year = Year;
            }
        }

        public void setAlbum(string Album)
        {
            foreach (var file in _files)
            {
                file.Album = Album;
            }
        }

        public void SaveAll()
        {
            foreach(var file in _files)
            {
                file.Save();
            }
        }


        /// <summary>
        /// Returns null when idx is past the end. Example: pattern "&lt;2track&gt; -
        /// &lt;title&gt;", track 3, title "Intro", file "a.mp3" gives "03 - Intro.mp3".
        /// </summary>
        public string GetRestructuredFilename(int idx, string renamePattern)
        {
            if (_files.Count <= idx)
                return null;

            var file = _files[idx];

            string filename = renamePattern;
            // The suffix is appended before key substitution and character replacement, so it
            // passes through the same replacements as the pattern.
            if(file.Suffix.Length > 0)
                filename += "." + file.Suffix;
            filename = filename.Replace(MusicImporter.KEY_TRACK, file.Track.ToString());
            filename = filename.Replace(MusicImporter.KEY_2TRACK, string.Format("{0:00}", file.Track));
            filename = filename.Replace(MusicImporter.KEY_ARTIST, file.Artist);
            filename = filename.Replace(MusicImporter.KEY_ALBUM, file.Album);
            filename = filename.Replace(MusicImporter.KEY_TITLE, file.Title);
            filename = filename.Replace(MusicImporter.KEY_YEAR, file.Year.ToString());
            // Year % 100 with two digits turns 1980 into "80" and 2005 into "05".
            filename = filename.Replace(MusicImporter.KEY_2YEAR, string.Format("{0:00}", file.Year % 100));

            //replace not permitted signs
            filename = filename.Replace('<', '_');
            filename = filename.Replace('>', '_');
            // Both slash kinds are replaced here, so a tag or pattern can never put the file into
            // a subfolder.
            filename = filename.Replace('\\', '_');
            filename = filename.Replace('/', '_');
            filename = filename.Replace('*', '_');
            filename = filename.Replace('\"', '_');
            filename = filename.Replace('|', '_');
            filename = filename.Replace(':', '_');

            filename = filename.Replace('%', '_');
            filename = filename.Replace('#', '_');
            filename = filename.Replace('$', '_');
            filename = filename.Replace('?', '_');

            return filename;
        }

        /// <summary>
        /// Returns null when idx is past the end. Example: root "D:\Music\", pattern
        /// "&lt;artist&gt;\&lt;year&gt; - &lt;album&gt;", artist "AC/DC", year 1980, album "Back"
        /// gives "D:\Music\AC_DC\1980 - Back\".
        /// </summary>
        public string GetRestructuredPathname(int idx, string pathRoot, string pathPattern)
        {
            if (_files.Count <= idx)
                return null;

            var file = _files[idx];

            string path = pathPattern;
            path = path.Replace(MusicImporter.KEY_TRACK, file.Track.ToString());
            path = path.Replace(MusicImporter.KEY_2TRACK, string.Format("{0:00}", file.Track));
            // Backslashes inside tag values are replaced before substitution, so only backslashes
            // written in the pattern split folders.
            path = path.Replace(MusicImporter.KEY_ARTIST, TagPathPart(file.Artist));
            path = path.Replace(MusicImporter.KEY_ALBUM, TagPathPart(file.Album));
            path = path.Replace(MusicImporter.KEY_TITLE, TagPathPart(file.Title));
            path = path.Replace(MusicImporter.KEY_YEAR,file.Year.ToString());
            path = path.Replace(MusicImporter.KEY_2YEAR, string.Format("{0:00}", file.Year % 100));

            //replace not permitted signs
            path = path.Replace('<', '_');
            path = path.Replace('>', '_');
            path = path.Replace('/', '_');
            path = path.Replace('*', '_');
            path = path.Replace('\"', '_');
            path = path.Replace('|', '_');
            path = path.Replace(':', '_');

            path = path.Replace('%', '_');
            path = path.Replace('#', '_');
            path = path.Replace('$', '_');
            path = path.Replace('?', '_');

            //folder names made only of dots would leave the root folder
            string[] parts = path.Split('\\');
            for (int p = 0; p < parts.Length; ++p)
            {
                if (parts[p].Length > 0 && parts[p].Trim(' ', '.').Length == 0)
                    parts[p] = parts[p].Replace('.', '_');
            }
            path = string.Join("\\", parts);

            // The root is left untouched by the replacements, so a drive colon survives, and
            // exactly one backslash separates root, path and the trailing end.
            return pathRoot.TrimEnd('\\') + '\\' + path.Trim('\\') + '\\';
        }

        private static string TagPathPart(string value)
        {
            return value == null ? null : value.Replace('\\', '_');
        }

        /// <summary>
        /// Renames each file in its current folder.
        /// </summary>
        public bool Restructure(string renamePattern)
        {
            // Set when any file fails; the loop still goes on to the remaining files.
            bool error = false;
            int count = _files.Count;
            StatusPercentHandler(0);
            for (int i = 0; i < count; ++i)
            {
                var file = _files[i];

                string newfilename = GetRestructuredFilename(i, renamePattern);

                try
                {
                    // The folder part is Filename minus Basename, so the file stays in its folder
                    // with the trailing separator kept.
                    file.MoveTo(file.Filename.Substring(0, file.Filename.Length - file.Basename.Length) + newfilename);
                }
                catch (Exception e)
                {
                    // Errors are reported per file, processing continues and the call returns true.
                    StatusStringHandler(file.Basename + ": " + e.Message);
                    error = true;
                }

                // With three files this reports 33, 67 and 100; with no files only the initial 0
                // is reported.
                StatusPercentHandler(Convert.ToInt32(((double)i + 1) / count * 100));
            }

            return error;
        }

        public bool Restructure(string pathRoot, string pathPattern)
        {
            bool error = false;
            int count = _files.Count;
            StatusPercentHandler(0);
            for (int i = 0; i < count; ++i)
            {
                var file = _files[i];

                string newpathname = GetRestructuredPathname(i, pathRoot, pathPattern);
                // Creating the folder here is outside the try, so a failure there leaves the
                // method instead of being reported per file.
                DirectoryInfo dir = new DirectoryInfo(newpathname);

                if (!dir.Exists)
                    dir.Create();

                try
                {
                    // Keeps the current file name and changes only the folder.
                    file.MoveTo(newpathname + file.Basename);
                }
                catch (Exception e)
                {
                    StatusStringHandler(file.Basename + ": " + e.Message);
                    error = true;
                }

                StatusPercentHandler(Convert.ToInt32(((double)i + 1) / count * 100));
            }

            return error;
        }

        public bool Restructure(string renamePattern, string pathRoot, string pathPattern)
        {
            bool error = false;
            int count = _files.Count;
            StatusPercentHandler(0);
            for (int i = 0; i < count; ++i)
            {
                var file = _files[i];

                string newpathname = GetRestructuredPathname(i, pathRoot, pathPattern);
                string newfilename = GetRestructuredFilename(i, renamePattern);

                DirectoryInfo dir = new DirectoryInfo(newpathname);

                try
                {
                    if (!dir.Exists)
                        dir.Create();
                }
                catch (Exception e)
                {
                    StatusStringHandler(e.Message);
                    error = true;
                    // A file whose folder cannot be created is skipped, including its progress
                    // update.
                    continue;
                }

                try
                {
                    // When MoveTo falls back to a copy it throws after updating the file's
                    // location, so the error is reported although the file object already refers
                    // to the new copy.
                    file.MoveTo(newpathname + newfilename);
                }
                catch (Exception e)
                {
                    StatusStringHandler(file.Basename + ": " + e.Message);
                    error = true;
                }

                StatusPercentHandler(Convert.ToInt32(((double)i + 1) / count * 100));
            }

            return error;
        }
    }
}
