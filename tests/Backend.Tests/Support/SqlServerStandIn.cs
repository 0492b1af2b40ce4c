// Test fixture for the SQL Server stand-in (stubs/SqlServer): starts it on a free port with a fresh data folder, stops it on Dispose.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Backend.Tests
{
    public sealed class SqlServerStandIn : IDisposable
    {
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();

        public int Port { get; }
        public string DataDir { get; }
        public string ServerIP => "127.0.0.1," + Port;
        public string ConnectionString(string database) => "DATABASE=" + database + ";SERVER=" + ServerIP + ";user id=sa;password=sa";

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(SqlServerStandIn).Assembly.Location));
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Backend.sln"))) dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("Backend.sln not found above the test assembly");
            }
        }

        public SqlServerStandIn()
        {
            Port = StandIn.FreePort();
            DataDir = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            string dll = Path.Combine(RepoRoot, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " \"" + DataDir + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            });
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!StandIn.WaitFor(process, Port))
            {
                string why;
                lock (log) why = log.ToString();
                Dispose();
                throw new InvalidOperationException("SQL Server stand-in did not start on port " + Port + ": " + why);
            }
        }

        public void Dispose()
        {
            // pooled connections would outlive this server, and a later one may get the same port
            System.Data.SqlClient.SqlConnection.ClearAllPools();
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
