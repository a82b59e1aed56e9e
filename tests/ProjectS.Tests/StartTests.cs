/*
 * Runs the real program entry point with console input replaced by a single quit command. It then
 * checks the exit code and that startup timing recorded the runtime-hook stages, including
 * activation of the first scene. Parallel test runs are turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using Creator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectS.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRunsTheHooksLoadsTheFirstSceneAndEndsOnQuit()
        {
            TextReader input = Console.In;
            // Console.SetIn changes input for the whole process, so the finally block below always
            // restores it.
            Console.SetIn(new StringReader("quit\n"));
            try
            {
                int exitCode = Start.Program.Main(Array.Empty<string>());

                Assert.Equal(0, exitCode);
                string[] stages = StartupTiming.Samples.Select(sample => sample.Stage).ToArray();
                Assert.Contains("runtime-hook-to-before-initial-scene", stages);
                // The stage name carries the first scene's name after the slash.
                Assert.Contains("runtime-hook-to-initial-scene-activated/" + Start.Scenes.First, stages);
            }
            finally { Console.SetIn(input); }
        }
    }
}
