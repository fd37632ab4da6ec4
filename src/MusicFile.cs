using System;
using System.IO;
using TagLib;

namespace MusicImporter
{
    /// <summary>
    /// Wraps one audio file and its tag; the tag object is reopened whenever the file moves and
    /// keeps the edits not yet saved.
    /// </summary>
    public class MusicFile
    {
        private string filename;
        private TagLib.File tagfile;
        public Tag tag;

        public MusicFile(string file)
        {
            filename = file;

            tagfile = TagLib.File.Create(file);
            tag = tagfile.Tag;
        }

        public string Filename
        {
            get { return filename; }
        }

        public string Basename
        {
            // Takes text after the last backslash or forward slash.
            get { return filename.Substring(filename.LastIndexOfAny(new char[] { '\\', '/' }) + 1); }
        }

        public string Suffix
        {
            // With no dot in the name this returns the whole file name, not an empty string.
            get { return filename.Substring(filename.LastIndexOf('.') + 1); }
        }

        public uint Track
        {
            get
            {
                return tag.Track;
            }
            set
            {
                tag.Track = value;
            }
        }

        public string Artist
        {
            get
            {
                // Artist reads and writes the album artists list, not the performers; null when
                // the list is empty.
                return tag.AlbumArtists.Length > 0 ? tag.AlbumArtists[0] : null;
            }
            set
            {
                tag.AlbumArtists = new string[] { value };
            }
        }

        public string Album
        {
            get
            {
                return tag.Album;
            }
            set
            {
                tag.Album = value;
            }
        }

        public string Title
        {
            get
            {
                return tag.Title;
            }
            set
            {
                tag.Title = value;
            }
        }

        public uint Year
        {
            get
            {
                return tag.Year;
            }
            set
            {
                tag.Year = value;
            }
        }

        public void Save()
        {
            tagfile.Save();
        }

        public void MoveTo(string path)
        {
            // Comparison respects case, so a rename that only changes letter case still moves.
            if (string.Compare(path, filename, false) == 0)
                return;

            bool donotdelete = false;

            FileInfo file = new FileInfo(filename);

            try
            {
                file.MoveTo(path);
            }
            catch(UnauthorizedAccessException)
            {
                // When the move is refused, a copy is made and the original stays, so two files
                // then exist.
                file = file.CopyTo(path);

                donotdelete = true;
            }

            filename = file.FullName;

            // Reopen the tag at the new location so later saves write to the moved or copied file,
            // and carry over the edits not yet saved.
            Tag edited = tag;
            tagfile = TagLib.File.Create(filename);
            tag = tagfile.Tag;
            edited.CopyTo(tag, true);

            // Thrown only after the object already points at the copy, so callers still see the
            // new location.
            if (donotdelete)
                throw new System.Exception("Original file could not be deleted");
        }
    }
}
