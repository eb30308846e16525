using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NanIndustryVR.Tests
{
    /* Runs the README's start command (the host) on a script of commands, in a data folder of its own,
       and keeps what it printed. */
    public sealed class GameRun
    {
        public string DataDir;
        public string Output;

        public static string NewDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nanindustry-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /* a data folder holding these files (relative path, text) */
        public static string Data(params string[] files)
        {
            string dir = NewDataDir();
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(dir, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return dir;
        }

        /* the output of each `look`, in order */
        public static string[] Looks(GameRun run)
        {
            return run.Output.Split("\nBoot\n");
        }

        public static GameRun Run(string script, string data_dir = null, string workshop_url = null)
        {
            var run = new GameRun { DataDir = data_dir ?? NewDataDir() };
            var psi = Dotnet(typeof(HostProgram).Assembly.Location);
            psi.RedirectStandardInput = true;
            psi.Environment["NANINDUSTRY_DATA"] = run.DataDir;
            psi.Environment["NANINDUSTRY_WORKSHOP_URL"] = workshop_url ?? "";
            using (var p = Process.Start(psi))
            {
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(script.Replace("\r", ""));
                p.StandardInput.Close();
                if (!p.WaitForExit(300000))
                    p.Kill(true);       // a game that hangs fails its test instead of the whole run
                run.Output = stdout.Result + stderr.Result;
            }
            return run;
        }

        public string ReadFile(string relative_path)
        {
            return File.ReadAllText(Path.Combine(DataDir, relative_path));
        }

        internal static ProcessStartInfo Dotnet(string dll, string args = "")
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            return psi;
        }
    }

    /* The workshop server stand-in, started on a free port of 127.0.0.1 for the tests that share levels. */
    public sealed class WorkshopServer : IDisposable
    {
        public readonly string Url;
        readonly Process process;

        public WorkshopServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dll = Path.Combine(Path.GetDirectoryName(typeof(GameRun).Assembly.Location), "WorkshopServer.dll");
            process = Process.Start(GameRun.Dotnet(dll, port.ToString()));
            process.StandardOutput.ReadLine();      // its first line says it is listening
            process.StandardOutput.ReadToEndAsync();
            Url = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
