// Starts a replacement server as a program, on 127.0.0.1, until Enter is pressed:
//   dropbox PORT CONSUMER_KEY CONSUMER_SECRET EMAIL:PASSWORD:DISPLAY_NAME ...
//   gdocs PORT EMAIL:PASSWORD ...
using System;

namespace Replacements
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ReplacementServer server;
            int first;
            if (args.Length >= 5 && args[0] == "dropbox")
            {
                DropboxServer dropbox = new DropboxServer(args[2], args[3]);
                for (int i = 4; i < args.Length; i++)
                {
                    string[] account = args[i].Split(new[] { ':' }, 3);
                    dropbox.AddAccount(account[0], account[1], account.Length > 2 ? account[2] : account[0]);
                }
                server = dropbox;
            }
            else if (args.Length >= 3 && args[0] == "gdocs")
            {
                GDocServer gdocs = new GDocServer();
                for (int i = 2; i < args.Length; i++)
                {
                    string[] account = args[i].Split(new[] { ':' }, 2);
                    gdocs.AddAccount(account[0], account[1]);
                }
                server = gdocs;
            }
            else
            {
                Console.Error.WriteLine("usage: dropbox PORT CONSUMER_KEY CONSUMER_SECRET EMAIL:PASSWORD:NAME ... | gdocs PORT EMAIL:PASSWORD ...");
                return 2;
            }
            server.Start(int.TryParse(args[1], out first) ? first : 0);
            Console.WriteLine(args[0] + " replacement serving at " + server.BaseAddress + "; press Enter to stop.");
            Console.ReadLine();
            server.Dispose();
            return 0;
        }
    }
}
