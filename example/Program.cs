/*
 * Parses the command-line options, prints the parse error and exits with code 2 if that fails, and
 * otherwise starts a session, runs it for the requested seconds and writes a WAV file when one was
 * named.
 */
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            using var session = Session.Start(options);
            Console.WriteLine($"Running {options.Seconds:0} s of game time ({options.Where}, facing {options.Face}).");
            session.Run(options.Seconds);
            if (options.Wav != null) session.WriteWav(options.Wav);
            return 0;
        }
    }
}
