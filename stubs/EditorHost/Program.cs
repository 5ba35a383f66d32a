// Stands in for the Unity editor program: `dotnet run --project stubs/EditorHost -- <project folder>
// [--user NAME]`, then one command a line from standard input (see EditorSession.cs).
using System;
using System.Linq;

namespace EditorHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var folder = args.FirstOrDefault(a => !a.StartsWith("--"));
            if (folder == null)
            {
                Console.Error.WriteLine("usage: EditorHost <project folder> [--user NAME]");
                return 2;
            }

            var userIndex = Array.IndexOf(args, "--user");
            var user = userIndex >= 0 && userIndex + 1 < args.Length ? args[userIndex + 1] : Environment.UserName;
            using var editor = new EditorSession(folder, user, Console.Out);
            var account = user == "" ? "signed out" : $"signed in as '{user}'";
            Console.WriteLine($"Project {Environment.CurrentDirectory} open, {account}. Type commands, 'quit' to leave.");
            string line;
            while ((line = Console.ReadLine()) != null && editor.Run(line) != null)
            {
            }

            return 0;
        }
    }
}
