using System;
using System.IO;

namespace BondrewdExample
{
    /// <summary>
    /// The start: loads the plug-in the loader's way, boots the game's content, then takes one
    /// command a line from standard input or from the file given as the first argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(Path.Combine(AppContext.BaseDirectory, "plugins"));
            host.Boot();
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!host.Execute(line))
                    break;
            }
        }
    }
}
