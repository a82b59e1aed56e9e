/*
 * Drives a four-peer inn session as separate processes: one host and three clients, each started
 * with its own control file. The test writes one numbered command at a time into a program's file,
 * then polls that program's log for the echo line and the regression result. The shared counter
 * `n` makes every command text unique, so an echo cannot match an earlier command. The steps
 * depend on one another and run in a fixed order: lobby, the three clients join, the first clock
 * phase, the shop trip, door placement, a client tap and the door check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProjectS.Tests
{
    // The inn's regression commands (jobs.md §3.5) as an operator runs them: a `--lorrenix-host --lorrenix-scene DwarfInn
    // --lorrenix-peers 4` start program and three `--lorrenix-client <id>` programs, each command written into a control
    // file and its `DWARF REGRESSION` line read back from the program's log.
    public sealed class InnRegressionTests : EngineTest
    {
        /// <summary>
        /// Set in the constructor and cleared in Dispose, so only this test instance sees the
        /// variable and later tests in the same process do not inherit it.
        /// </summary>
        public InnRegressionTests() => Environment.SetEnvironmentVariable("PROJECTS_LAN_BROADCAST", "127.255.255.255");

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("PROJECTS_LAN_BROADCAST", null);
            base.Dispose();
        }

        [Fact]
        public void FourPeersTakeTheShopTripAndAClientOpensTheDoor()
        {
            // Every program gets a control file named after it; for example "h" reads h.txt, which
            // Command later writes to.
            StartProgram Launch(string name, params string[] args) =>
                new(Path.Combine(data, name), args.Append("--lorrenix-control").Append(Path.Combine(data, name + ".txt")).ToArray());
            using var host = Launch("h", "--lorrenix-host", "--lorrenix-scene", "DwarfInn", "--lorrenix-peers", "4");
            string Seen(StartProgram program, string pattern, int seconds = 60)
            {
                // Polls every 100 ms until the deadline and gives up early once the log shows an
                // exception; it then fails with the program's whole output.
                for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; System.Threading.Thread.Sleep(100))
                {
                    var line = program.Lines.LastOrDefault(l => Regex.IsMatch(l, pattern));
                    if (line != null) return line;
                    if (program.Saw("[exception]")) break;
                }
                Assert.Fail($"no line like '{pattern}':\n" + program.Output);
                return null;
            }
            Seen(host, @"^\[Status\] LAN lobby", 120);
            using var c1 = Launch("c1", "--lorrenix-client", "1");
            using var c2 = Launch("c2", "--lorrenix-client", "2");
            using var c3 = Launch("c3", "--lorrenix-client", "3");
            Seen(host, "^LORRENIX CLIENT joined=InGame peer=0", 180);
            Seen(host, @"^\[Clock\] \d"); // the run has begun its first phase
            int n = 0;
            string Command(StartProgram program, string name, string command)
            {
                // The file holds a single line "<n> <command>", and `n` grows across all programs,
                // so "2 regression-shop-prepare" can only match its own echo.
                File.WriteAllText(Path.Combine(data, name + ".txt"), $"{++n} {command}");
                Seen(program, Regex.Escape($"LORRENIX CLIENT command={n} {command}"));
                // Returns the last PASS line whose command is the first word of the text, or null;
                // both Expect and NotNull reject null.
                return program.Lines.LastOrDefault(l => l.StartsWith("DWARF REGRESSION PASS command=" + command.Split(' ')[0] + " "));
            }
            // A null line fails, because `null?.EndsWith` yields null rather than true.
            void Expect(string state, string line) => Assert.True(line?.EndsWith(state) == true, line);
            Expect("players=4 phase=reception day=1 shop=False", Command(host, "h", "regression-snapshot"));
            Expect("phase=delivery day=1 shop=False", Command(host, "h", "regression-shop-prepare"));
            Expect("phase=delivery day=1 shop=True", Command(host, "h", "regression-shop-enter"));
            Expect("phase=reception day=2 shop=False", Command(host, "h", "regression-shop-leave"));
            // Only the PASS line is checked here; the door's closed state is read from its own log
            // line on the next step.
            Assert.NotNull(Command(host, "h", "regression-door-place 1"));
            Assert.Contains("DWARF REGRESSION door=Door 101 open=False", host.Lines);
            // The placement and the client's tap each cross a link with 90–110 ms of simulated latency.
            System.Threading.Thread.Sleep(2000);
            Command(c1, "c1", "regression-look-door");
            Command(c1, "c1", "use Main tap");
            System.Threading.Thread.Sleep(2000);
            // The check runs only after two more seconds, so the client's tap has time to reach
            // the host.
            Assert.NotNull(Command(host, "h", "regression-door-check true"));
        }
    }
}
