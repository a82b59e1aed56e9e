using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ProjectS.Tests
{
    // Another start program, run as an operator runs it (with the game's flags, if any) and driven through its
    // console; what it prints is kept line by line.
    sealed class StartProgram : IDisposable
    {
        readonly Process process;
        public readonly ConcurrentQueue<string> Lines = new();

        public StartProgram(string dataPath, params string[] args)
        {
            Directory.CreateDirectory(dataPath);
            string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
            var info = new ProcessStartInfo(string.IsNullOrEmpty(dotnet) ? "dotnet" : dotnet)
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ProjectS.Start.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            info.Environment["PROJECTS_DATA_PATH"] = dataPath;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output => string.Join("\n", Lines.Where(l => !l.StartsWith("[Session(Clone)")).TakeLast(40));

        public bool Saw(string text) => Lines.Any(l => l.Contains(text, StringComparison.Ordinal));

        public void Send(params string[] commands)
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        // Waits for the program to end by itself (killing it after that many seconds) and gives its exit code.
        public int WaitForExit(int seconds)
        {
            if (!process.WaitForExit(seconds * 1000)) process.Kill(true);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
