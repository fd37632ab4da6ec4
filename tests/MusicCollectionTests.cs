/*
 * Exercises MusicCollection and MusicFile against real files in a fresh temporary folder per test,
 * created in the constructor and removed with all subfolders in Dispose. Mp3 writes tagged sample
 * files there, and Load builds a collection whose status handlers record into lists that the
 * assertions read. The tests cover which inputs survive loading, bulk retagging, filename and
 * folder patterns with escaping, the three Restructure overloads, reporting of a vanished file,
 * and MusicFile edits across a move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MusicImporter.Tests
{
    public class MusicCollectionTests : IDisposable
    {
        // Windows form without a drive letter, e.g. \tmp\0123abcd\, which Mono takes with MONO_IOMAP=all.
        private readonly string dir = (Path.GetTempPath() + Guid.NewGuid().ToString("N")).Replace('/', '\\') + '\\';
        /// <summary>
        /// Receives every StatusStringHandler message; xUnit builds a new instance per test, so it
        /// starts empty each time.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        /// <summary>
        /// Receives every StatusPercentHandler value, read for the first 0 and the last 100.
        /// </summary>
        private readonly List<int> percents = new List<int>();

        public MusicCollectionTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the sorted folders that Restructure creates.
            Directory.Delete(dir, true);
        }

        // A few MPEG-1 Layer III frames, tagged through TagLib; a null title is left unset.
        private string Mp3(string name, uint track, string artist, string album, string title, uint year = 2000)
        {
            // Name may hold a subfolder, such as "in\\intro.mp3".
            string path = dir + name;
            // Backslashes become '/' so GetDirectoryName still finds the subfolder where '/' is
            // the only separator; for "in\\intro.mp3" it creates the "in" folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\', '/')));
            byte[] frame = new byte[417];
            frame[0] = 0xFF;
            frame[1] = 0xFB;
            frame[2] = 0x90;
            // The audio must exist before TagLib.File.Create opens the path, since the tags are
            // added to this file.
            using (var stream = File.Create(path))
            {
                for (int i = 0; i < 4; ++i)
                    stream.Write(frame, 0, frame.Length);
            }
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Track = track;
                // The <artist> pattern expectations, such as "AC\\DC" becoming "AC_DC", depend on
                // this value.
                file.Tag.AlbumArtists = new string[] { artist };
                file.Tag.Album = album;
                // LoadKeepsTaggedFilesAndDropsUnsupportedAndUntitled expects a file left without a
                // title to be dropped on load.
                if (title != null)
                    file.Tag.Title = title;
                file.Tag.Year = year;
                file.Save();
            }
            return path;
        }

        private MusicCollection Load(params string[] files)
        {
            var collection = new MusicCollection(files);
            collection.StatusStringHandler = messages.Add;
            // Passes the list Add methods as handlers, so each report is stored in order.
            collection.StatusPercentHandler = percents.Add;
            return collection;
        }

        private string[] NamesIn(string folder)
        {
            // Keeps the text after the last slash or backslash, since paths may use either
            // separator; the one test with two files sorts, as GetFiles gives no order.
            return Directory.GetFiles(folder).Select(f => f.Substring(f.LastIndexOfAny(new char[] { '\\', '/' }) + 1)).ToArray();
        }

        [Fact]
        public void LoadKeepsTaggedFilesAndDropsUnsupportedAndUntitled()
        {
            string a = Mp3("a.mp3", 1, "Artist", "Album", "One");
            string text = dir + "notes.txt";
            File.WriteAllText(text, "not music");
            string untitled = Mp3("c.mp3", 3, "Artist", "Album", null);
            string b = Mp3("b.mp3", 2, "Artist", "Album", "Two");

            var collection = Load(a, text, untitled, b);

            // The text file and the untitled file are removed, and the kept files stay in input
            // order, identical in Files and MusicFiles.
            Assert.Equal(new[] { a, b }, collection.Files);
            Assert.Equal(new[] { a, b }, collection.MusicFiles.Select(f => f.Filename));
        }

        [Fact]
        public void RetagAllAndSave()
        {
            string a = Mp3("a.mp3", 1, "Old", "Old", "One");
            string b = Mp3("b.mp3", 2, "Old", "Old", "Two");
            var collection = Load(a, b);

            // The setters apply to every loaded file but reach disk only through SaveAll, checked
            // by reopening each path.
            collection.setArtist("New Artist");
            collection.setAlbum("New Album");
            collection.setYear(1999);
            collection.SaveAll();

            foreach (string path in new[] { a, b })
            {
                var file = new MusicFile(path);
                Assert.Equal("New Artist", file.Artist);
                Assert.Equal("New Album", file.Album);
                Assert.Equal(1999u, file.Year);
            }
        }

        [Fact]
        public void RestructuredFilename()
        {
            var collection = Load(Mp3("a.mp3", 3, "Artist", "Album", "Intro", 2005), Mp3("b.mp3", 1, "Artist", "Album", "Why? A\\B: \"C\""));

            // <2track> pads track 3 to "03", and ".mp3" is appended.
            Assert.Equal("03 Intro.mp3", collection.GetRestructuredFilename(0, "<2track> <title>"));
            // <2year> keeps the last two digits: 2005 becomes "05".
            Assert.Equal("05 Intro.mp3", collection.GetRestructuredFilename(0, "<2year> <title>"));
            // '?', '\\', ':' and '"' each become '_' while spaces stay.
            Assert.Equal("Why_ A_B_ _C_.mp3", collection.GetRestructuredFilename(1, "<title>"));
            // An index past the loaded files yields null instead of throwing.
            Assert.Null(collection.GetRestructuredFilename(2, "<title>"));
        }

        [Fact]
        public void RestructuredPathname()
        {
            var collection = Load(Mp3("a.mp3", 1, "Artist", "Album", "One", 2005), Mp3("b.mp3", 1, "AC\\DC", "..", "Why?"));

            // A root without a trailing backslash gets one, and the result always ends with a
            // backslash.
            Assert.Equal("\\root\\Artist\\Album\\", collection.GetRestructuredPathname(0, "\\root", "<artist>\\<album>"));
            // A root that already ends with a backslash is not doubled.
            Assert.Equal("\\root\\05\\", collection.GetRestructuredPathname(0, "\\root\\", "<2year>"));
            // A backslash inside a tag cannot add a folder level, and each dot of ".." becomes
            // '_'.
            Assert.Equal("\\root\\AC_DC\\__\\", collection.GetRestructuredPathname(1, "\\root", "<artist>\\<album>"));
            Assert.Equal("\\root\\Why_\\", collection.GetRestructuredPathname(1, "\\root", "<title>"));
        }

        [Fact]
        public void RestructureIntoFoldersKeepsNames()
        {
            string a = Mp3("a.mp3", 1, "Artist", "Album", "One");
            // A path with forward slashes, as a moved file's FullName is under Mono.
            string b = Mp3("b.mp3", 2, "Other", "Record", "Two").Replace('\\', '/');
            var collection = Load(a, b);

            // The two-argument overload takes root and folder pattern and keeps file names; false
            // means no error.
            Assert.False(collection.Restructure(dir + "sorted", "<artist>\\<album>"));

            Assert.Equal(new[] { "a.mp3" }, NamesIn(dir + "sorted\\Artist\\Album"));
            Assert.Equal(new[] { "b.mp3" }, NamesIn(dir + "sorted\\Other\\Record"));
            Assert.Equal(0, percents.First());
            Assert.Equal(100, percents.Last());
            Assert.Empty(messages);
        }

        [Fact]
        public void RestructureIntoFoldersWithNewNames()
        {
            var collection = Load(Mp3("a.mp3", 1, "Artist", "Album", "One"), Mp3("b.mp3", 2, "Artist", "Album", "Two"));

            // The three-argument overload takes the rename pattern first, then root and folder
            // pattern.
            Assert.False(collection.Restructure("<2track> <title>", dir + "sorted", "<artist>\\<album>"));

            Assert.Equal(new[] { "01 One.mp3", "02 Two.mp3" }, NamesIn(dir + "sorted\\Artist\\Album").OrderBy(n => n));
            // The moved, renamed file keeps its tags.
            Assert.Equal("Two", new MusicFile(dir + "sorted\\Artist\\Album\\02 Two.mp3").Title);
        }

        [Fact]
        public void RestructureRenamesInOwnFolder()
        {
            var collection = Load(Mp3("in\\intro.mp3", 1, "Artist", "Album", "Intro"), Mp3("in2\\x.mp3", 2, "Artist", "Album", "Outro"));

            // The one-argument overload renames each file inside its own folder.
            Assert.False(collection.Restructure("<title>"));

            Assert.Equal(new[] { "Intro.mp3" }, NamesIn(dir + "in"));
            Assert.Equal(new[] { "Outro.mp3" }, NamesIn(dir + "in2"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void RestructureReportsRemovedFileAndMovesOthers(int overload)
        {
            string gone = Mp3("in\\gone.mp3", 1, "Artist", "Album", "Gone");
            var collection = Load(gone, Mp3("in\\kept.mp3", 2, "Artist", "Album", "Kept"));
            // Deleted after loading, so the collection still lists a file that no longer exists.
            File.Delete(gone);

            bool error = overload == 0 ? collection.Restructure("<title> x")
                : overload == 1 ? collection.Restructure(dir + "sorted", "<artist>")
                : collection.Restructure("<title> x", dir + "sorted", "<artist>");

            Assert.True(error);
            // Exactly one message names the missing file by its bare name followed by ": ".
            Assert.Single(messages, m => m.StartsWith("gone.mp3: "));
            // Only the rename-only overload leaves the kept file in "in"; the others move it out.
            Assert.Equal(overload == 0 ? new[] { "Kept x.mp3" } : new string[0], NamesIn(dir + "in"));
            // Progress still reaches 100 despite the failure.
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void MusicFileWritesSavesAndMoves()
        {
            var file = new MusicFile(Mp3("a.mp3", 1, "Artist", "Album", "One"));

            file.Track = 7;
            file.Artist = "New Artist";
            file.Album = "New Album";
            file.Title = "New Title";
            file.Year = 1984;
            file.Save();

            var reopened = new MusicFile(dir + "a.mp3");
            Assert.Equal(7u, reopened.Track);
            Assert.Equal("New Artist", reopened.Artist);
            Assert.Equal("New Album", reopened.Album);
            Assert.Equal("New Title", reopened.Title);
            Assert.Equal(1984u, reopened.Year);

            // An edit made before the move is kept and saved after it.
            file.Album = "Unsaved";
            // The object follows the file, so the later Save writes to b.mp3, including the album
            // set before the move.
            file.MoveTo(dir + "b.mp3");
            file.Title = "Moved";
            file.Save();

            // Only b.mp3 remains; no copy is left at a.mp3.
            Assert.Equal(new[] { "b.mp3" }, NamesIn(dir));
            Assert.Equal("Moved", new MusicFile(dir + "b.mp3").Title);
            Assert.Equal("Unsaved", new MusicFile(dir + "b.mp3").Album);
        }
    }
}
