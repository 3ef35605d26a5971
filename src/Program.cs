/*
 * Updates an application from a zip archive named on the command line. It reads four arguments:
 * the archive, the target folder, the program to start and the version text. It checks that every
 * entry resolves inside the target folder, extracts with overwrite, writes the version text to
 * version.txt, starts the program and exits. Progress is printed by a handler that keeps one
 * shared flag. With no arguments it prints a notice and waits for Enter.
 */
using System;

using System.IO;

using Ionic.Zip;
using System.Diagnostics;
using System.Threading;



namespace DrasaVel

{

    public static class Program{

        /// <summary>
        /// True while the cursor sits on an unfinished byte-progress line, so the next update
        /// overwrites it or the next header starts a fresh line.
        /// </summary>
        private static bool justHadByteUpdate;


        private static void Main(string[] args) {
            Console.Title = "TordatroAppUpdater";

            Console.WriteLine($"parameter count = {args.Length}");
            if (args.Length == 0)
            {
                Console.WriteLine("No arguments found");
                Console.WriteLine("This console must be launched via the Elinulauncher itself");
            }
            else
            {
                // version.txt is written here, in the working directory, not in the extraction
                // folder.
                var currentDirectory = Directory.GetCurrentDirectory() + "\\";

                var zipPath        = args[0];
                var unzipToPath    = args[1];
                var startExeArg    = args[2];
                var versionText    = args[3];


                var extractCount = 0;
                var options = new ReadOptions { StatusMessageWriter = Console.Out };

                using (ZipFile zip = ZipFile.Read(zipPath, options))
                {
                    extractCount = zip.Entries.Count;
                    // Runs before extraction, so a bad entry throws before any file is written.
                    EnsureEntriesStayInside(zip, unzipToPath);
                    zip.ExtractProgress += ExtractProgress;
                    zip.ExtractAll(unzipToPath, ExtractExistingFileAction.OverwriteSilently);
                }
                Thread.Sleep(1000);
                Console.WriteLine($"{Environment.NewLine}Extraction done with: {extractCount} files updated");
                File.WriteAllText(currentDirectory + "version.txt", versionText);
                Thread.Sleep(1000);
                Process.Start(startExeArg);
                Environment.Exit(0);
            }
            Console.ReadLine();
        }

        private static void EnsureEntriesStayInside(ZipFile zip, string targetDirectory)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
            // The trailing separator stops C:\x\app2\f from matching base C:\x\app; entry
            // ..\evil.txt resolves to C:\x\evil.txt and fails the check.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                var fullPath = Path.GetFullPath(Path.Combine(basePath, entry.FileName));
                if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"Entry '{entry.FileName}' lies outside the target folder.");
            }
        }

        public static void ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Extracting_EntryBytesWritten)
            {
                if (justHadByteUpdate)
                    Console.SetCursorPosition(0, Console.CursorTop);
                // 512 of 2048 bytes gives 512 / 20.48 = 25%.
                Console.Write("   {0}/{1} ({2:N0}%)", e.BytesTransferred, e.TotalBytesToTransfer, e.BytesTransferred / (0.01 * e.TotalBytesToTransfer));
                justHadByteUpdate = true;
            }
            if (e.EventType == ZipProgressEventType.Extracting_BeforeExtractEntry)
            {
                // Ends the pending progress line before the next entry header.
                if (justHadByteUpdate)
                    Console.WriteLine();
                Console.WriteLine("Extracting: {0}", e.CurrentEntry.FileName);
                justHadByteUpdate = false;
            }
            if (e.EventType == ZipProgressEventType.Extracting_AfterExtractEntry)
            {
                // This will fire after each file. 
            }
        }


    }

}
