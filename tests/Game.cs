using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        /// <summary>The skill pressed the given number of times, half a second apart.</summary>
        public static string[] Hits(int count, string skill = "primary")
        {
            return Enumerable.Range(0, count).SelectMany(_ => new[] { "press " + skill, "wait 0.5" }).ToArray();
        }

        /// <summary>Runs the start in its own process, in a new working folder holding the given config file.</summary>
        public static string StartWithConfig(string config, params string[] commands)
        {
            string dir = Directory.CreateTempSubdirectory("bondrewd").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.bribedex_.bondrewd.cfg"), config);
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using Process process = Process.Start(info);
            process.StandardInput.Write(string.Join("\n", commands.Append("quit")) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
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
