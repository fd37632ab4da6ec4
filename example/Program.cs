/*
 * Runs a command-line preview and apply of a music restructure: it loads the files given after the
 * three leading arguments into a MusicCollection and prints each loaded file's current path beside
 * its target. It then calls Restructure with the same root and patterns and prints the result.
 */
using System;
using System.Linq;
using MusicImporter;

namespace Example
{
    internal static class Program
    {
        // Example.exe <root> <path pattern> <rename pattern> <file>...
        private static int Main(string[] args)
        {
            // Fewer than four arguments means no file was given, so it exits with code 2 before
            // loading anything.
            if (args.Length < 4)
            {
                Console.WriteLine("usage: Example.exe <root> <path pattern> <rename pattern> <file>...");
                return 2;
            }

            string root = args[0];
            string pathPattern = args[1];
            string renamePattern = args[2];

            var collection = new MusicCollection(args.Skip(3).ToArray());
            collection.StatusStringHandler = s => Console.WriteLine("error: " + s);
            collection.StatusPercentHandler = i => Console.WriteLine(i + "%");

            // Loops over the collection's Files rather than args, because unsupported or untitled
            // inputs are dropped on load, so index i need not match argument positions.
            string[] files = collection.Files;
            for (int i = 0; i < files.Length; ++i)
            {
                // The tests expect the pathname to end with a backslash, so appending the filename
                // gives the full target.
                Console.WriteLine(files[i] + " -> " + collection.GetRestructuredPathname(i, root, pathPattern)
                    + collection.GetRestructuredFilename(i, renamePattern));
            }

            // Takes the rename pattern first, unlike the preview calls; the tests expect true when
            // any file fails.
            bool error = collection.Restructure(renamePattern, root, pathPattern);
            Console.WriteLine("Restructure returned " + error);
            // Exits 0 even when Restructure reports an error.
            return 0;
        }
    }
}
