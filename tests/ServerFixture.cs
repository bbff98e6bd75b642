using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in with the shipped admin schema and CRAppServer as the README does
    /// (mono CRAppServer.exe -console), from a copy of its output folder whose ports are moved up by 10000,
    /// and stops both after the tests.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const int PortOffset = 10000;
        private readonly Process m_Process;
        private readonly Process m_SqlServer;
        private readonly StringBuilder m_Output = new StringBuilder();

        public string Folder { get; }

        /// <summary>The SQL Server stand-in (stubs/SqlServer) the server's connection strings point at.</summary>
        public static string SqlConnection(string catalog) => "Data Source=127.0.0.1," + Port(1433) + ";User ID=sa;Password=;Initial Catalog=" + catalog;

        /// <summary>Runs a statement on the SQL Server stand-in (@p0, @p1… the arguments); its first value.</summary>
        public static object Sql(string catalog, string statement, params object[] args)
        {
            using (var connection = new System.Data.SqlClient.SqlConnection(SqlConnection(catalog)))
            using (var command = new System.Data.SqlClient.SqlCommand(statement, connection))
            {
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, args[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public ServerFixture()
        {
            string bin = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServerFixture).Assembly.Location), "..", "..", "bin"));
            Folder = Path.Combine(Path.GetTempPath(), "crappserver-tests-" + Guid.NewGuid().ToString("N"));
            Copy(bin, Folder);
            string repo = Path.GetDirectoryName(bin);
            m_SqlServer = Start("python3", Quote(Path.Combine(repo, "stubs", "SqlServer", "sqlserver.py")) + " --port " + Port(1433) + " --data " + Quote(Path.Combine(Folder, "sqldata"))
                + " " + Quote(Path.Combine(repo, "config", "Admin.sql")));
            for (int i = 0; i < 100 && !Listening(1433); i++)
                Thread.Sleep(100);
            foreach (string config in Directory.GetFiles(Folder, "*.config"))
            {
                string text = File.ReadAllText(config);
                foreach (int port in new[] { 8087, 8088, 8089, 5060 })
                    text = text.Replace("\"" + port + "\"", "\"" + (port + PortOffset) + "\"").Replace(":" + port + "/", ":" + (port + PortOffset) + "/")
                        .Replace("localhost:" + port + "\"", "localhost:" + port + ";127.0.0.1:" + (port + PortOffset) + "\"");
                text = text.Replace("Data Source=127.0.0.1;", "Data Source=127.0.0.1," + Port(1433) + ";");
                if (Path.GetFileName(config) == "CRAppServer.exe.config")
                    text = text.Replace("<addons>", "<addons><addon name=\"missing\" type=\"No.Such.AddOn, CRAppServer\" />");
                File.WriteAllText(config, text);
            }
            m_Process = Start("mono", "CRAppServer.exe -console");
            for (int i = 0; i < 300 && !Listening(8089); i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
        }

        private Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static string Quote(string path) => "\"" + path + "\"";

        public static int Port(int shippedPort) => shippedPort + PortOffset;

        public string Output
        {
            get { lock (m_Output) return m_Output.ToString(); }
        }

        public bool Running => !m_Process.HasExited;

        private static bool Listening(int shippedPort)
        {
            try
            {
                using (var c = new TcpClient("127.0.0.1", Port(shippedPort)))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public void Dispose()
        {
            try { m_Process.Kill(); m_Process.WaitForExit(5000); } catch { }
            try { m_SqlServer.Kill(); m_SqlServer.WaitForExit(5000); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
