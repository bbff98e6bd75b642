using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the key tool BelnoliaSecurity.exe (under mono on Mono) on domains of its own.
    /// </summary>
    public class KeyToolTests
    {
        static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "keytooltests")).FullName;

        static int Run(out string output, string input, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelnoliaSecurity.exe");
            var mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + String.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            using (var process = Process.Start(info))
            {
                if (input != null) process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static string NewDomain()
        {
            var domain = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string output;
            Assert.Equal(0, Run(out output, null, "init", "-domain", domain));
            Assert.Contains("provider Belnolia." + domain + " initialized.", output);
            return domain;
        }

        [Fact]
        public void HelpListsCommandsAndOptions()
        {
            string output;
            Assert.Equal(0, Run(out output, null, "help"));
            Assert.Contains("export      Exports the domain security context.", output);
            Assert.Contains("--domain                string(default)", output);
            Assert.Contains("--force                 boolean(False)", output);
        }

        [Fact]
        public void StatusWithoutContextShowsMachineAndEnvironment()
        {
            string output;
            Assert.Equal(0, Run(out output, null, "status", "-domain", "nosuchdomain", "-licensing"));
            Assert.Contains("No security context found for the nosuchdomain domain", output);
            Assert.Matches("Signature: +[0-9A-F]{64}", output);
            Assert.Matches("Activation data: +[0-9A-F]{64}", output);
        }

        [Fact]
        public void InitAsksBeforeOverwriting()
        {
            var domain = NewDomain();
            string output;
            Assert.Equal(200, Run(out output, "no", "init", "-domain", domain));
            Assert.Contains("already exists, enter \"yes\" to overwrite", output);
            Assert.Equal(0, Run(out output, null, "init", "-domain", domain, "-force"));
            Run(out output, null, "delete", "-domain", domain, "-force");
        }

        [Fact]
        public void ExportWritesKeyAndLicensingManifest()
        {
            var domain = NewDomain();
            string output;
            var keys = Path.Combine(Folder, domain + ".out");
            Assert.Equal(0, Run(out output, null, "export", "-domain", domain, "-output", keys));
            Assert.Equal(0x06, Convert.FromBase64String(File.ReadAllText(keys))[0]); // public key blob

            Assert.Equal(0, Run(out output, null, "export", "-domain", domain, "-licensing", "-c"));
            var instance = JObject.Parse(output);
            Assert.Equal(domain, (string)instance["domainId"]);
            Assert.Equal(2, ((string)instance["cryptoKey"]).Split('.').Length);
            Assert.NotNull((string)instance["manifest"]["ActivationData"]);
            Run(out output, null, "delete", "-domain", domain, "-force");
        }

        [Fact]
        public void ImportReadsExportedKeys()
        {
            var domain = NewDomain();
            string output;
            var keys = Path.Combine(Folder, domain + ".keys");
            Assert.Equal(0, Run(out output, null, "export", "-domain", domain, "-private"));
            Assert.Equal(0, Run(out output, "yes", "import", "-domain", domain, "-input", keys));
            Assert.Contains("updated from " + keys, output);
            // 301 reads as 45 where exit codes have 8 bits (Linux).
            Assert.Equal(301 % 256, Run(out output, null, "import", "-domain", domain, "-input", keys + ".missing") % 256);
            Run(out output, null, "delete", "-domain", domain, "-force");
        }

        [Fact]
        public void DeleteRemovesContext()
        {
            var domain = NewDomain();
            string output;
            Assert.Equal(200, Run(out output, "no", "delete", "-domain", domain));
            Assert.Equal(0, Run(out output, "YES", "delete", "-domain", domain));
            Run(out output, null, "delete", "-domain", domain);
            Assert.Contains("No security context found for the " + domain + " domain", output);
        }

        [Theory]
        [InlineData("Unknown option", "-x", "status")]
        [InlineData("Unknown command", "bogus")]
        [InlineData("Missing option value", "status", "-domain")]
        [InlineData("Invalid option value", "/domain", "status")]
        [InlineData("Unexpected option value", "/force=yes", "status")]
        [InlineData("Invalid option", "/", "status")]
        public void BadArgumentsExit101(string message, params string[] args)
        {
            string output;
            Assert.Equal(101, Run(out output, null, args));
            Assert.Equal(message, output.Trim());
        }

        [Theory]
        [InlineData("-domain", "x1")]
        [InlineData("--domain", "x1")]
        [InlineData("-d", "x1")]
        [InlineData("/domain=x=1", null)]
        [InlineData("/d=x1", null)]
        public void OptionFormsSetValues(string option, string value)
        {
            string output;
            Assert.Equal(0, value == null ? Run(out output, null, option, "-f", "-c", "status") : Run(out output, null, option, value, "-f", "-c", "status"));
            Assert.Contains("No security context found for the " + (value ?? option.Substring(option.IndexOf('=') + 1)) + " domain", output);
        }
    }
}
