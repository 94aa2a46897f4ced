using System;
using System.IO;
using BondrewdExample;
using Xunit;

namespace BondrewdTests
{
    /// <summary>
    /// The plug-in loads once per process, as in the game: the start's host boots it, and each
    /// test plays its commands on a fresh match and reads what was printed.
    /// </summary>
    public sealed class Game
    {
        private static readonly object Gate = new object();
        private static Game _instance;
        private readonly StringWriter _output = new StringWriter();

        public static Game Instance
        {
            get
            {
                lock (Gate)
                    return _instance ??= new Game();
            }
        }

        private Game()
        {
            Console.SetOut(_output);
            Host = new Host(Path.Combine(AppContext.BaseDirectory, "plugins"));
            Host.Boot();
            BootLog = _output.ToString();
        }

        public Host Host { get; }
        public string BootLog { get; }

        /// <summary>Runs the commands on a new match and returns what they printed.</summary>
        public string Play(params string[] commands)
        {
            Host.EndMatch();
            return Run(commands);
        }

        /// <summary>Runs more commands on the current match.</summary>
        public string Run(params string[] commands)
        {
            _output.GetStringBuilder().Clear();
            foreach (string command in commands)
                Host.Execute(command);
            return _output.ToString();
        }
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection
    {
    }
}
