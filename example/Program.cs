/*
 * The example does the host's part and no more: it loads the repo root as the mod folder through
 * the stand-in, which creates the mod and runs its static constructors, then reads one command a
 * line from standard input until quit or the end of input, and runs them on its colony.
 */
using System;
using System.IO;
using RestfulDowntime;
using Verse;

namespace RestfulDowntime.Example
{
    public static class Program
    {
        public static int Main()
        {
            LoadedModManager.Start(FindModFolder(), typeof(RestfulDowntimeMod).Assembly);
            Colony colony = new Colony();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    return 0;
                }
                try
                {
                    if (!colony.Run(words))
                    {
                        Console.WriteLine("unknown command: " + words[0]);
                    }
                }
                catch (CommandException error)
                {
                    Console.WriteLine(error.Message);
                }
            }
            return 0;
        }

        /// <summary>The mod folder is the first folder, from the current one up, that holds About/About.xml.</summary>
        private static string FindModFolder()
        {
            DirectoryInfo folder = new DirectoryInfo(Directory.GetCurrentDirectory());
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "About", "About.xml")))
            {
                folder = folder.Parent;
            }
            return folder?.FullName ?? throw new DirectoryNotFoundException("no About/About.xml above " + Directory.GetCurrentDirectory());
        }
    }
}
