/*
 * Runs the example host under mono in a fresh temp folder and checks its console output and the
 * proxy DLL on disk, to show when the subassembly builds, rebuilds or reuses the proxy made from
 * the template. The constructor copies the three needed files into the folder and Dispose deletes
 * it. Each test runs the host one or more times, and the proxy and template files carry over from
 * one run to the next. Between runs, the tests set the files' write times or contents to pick the
 * case the next load meets.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
    /// <summary>
    /// Each load runs the example host as its own process, since the static constructor runs
    /// once per process, in a fresh folder holding a copy of the example's output.
    /// </summary>
    public class ProxyLoadTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; xUnit makes a new instance for each
        /// test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProxyLoadTests()
        {
            Directory.CreateDirectory(_folder);
            foreach (var name in new[] { "Host.exe", "RStO12_Tafel_1_Zeile_2_1_V2019_1.dll", "ProxyDllTemplate.tpl" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(_folder, name));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string Proxy => Path.Combine(_folder, "51898cad0fa34fac8fc70ac5be993f7c_Proxy.dll");

        private string Template => Path.Combine(_folder, "ProxyDllTemplate.tpl");

        private string RunHost()
        {
            var start = new ProcessStartInfo("mono", "Host.exe")
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill and block the child process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        private static void AssertAllCallsReachProxy(string output)
        {
            // Each of the four host calls must print its method name, then the subassembly name,
            // the xaml name and the version string.
            foreach (var method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                Assert.Contains(method + " RStO12_Tafel_1_Zeile_2_1_V2019_1 51898cad0fa34fac8fc70ac5be993f7c.xaml 13.0.613.0", output);
        }

        [Fact]
        public void FirstLoadBuildsProxyAndForwardsEveryCall()
        {
            AssertAllCallsReachProxy(RunHost());
            Assert.True(File.Exists(Proxy));
        }

        [Fact]
        public void ProxyOlderThanTemplateIsRebuilt()
        {
            RunHost();
            // The proxy is set an hour back and the template to now, so the template is newer.
            var old = DateTime.Now.AddHours(-1);
            File.SetLastWriteTime(Proxy, old);
            File.SetLastWriteTime(Template, DateTime.Now);

            AssertAllCallsReachProxy(RunHost());
            Assert.True(File.GetLastWriteTime(Proxy) > old);
        }

        [Fact]
        public void ProxyNewerThanTemplateIsKept()
        {
            RunHost();
            // The proxy is one minute old and the template an hour old, so the proxy is newer; the
            // exact stamp surviving shows the proxy was not rewritten.
            var stamp = DateTime.Now.AddMinutes(-1);
            File.SetLastWriteTime(Proxy, stamp);
            File.SetLastWriteTime(Template, DateTime.Now.AddHours(-1));

            AssertAllCallsReachProxy(RunHost());
            Assert.Equal(stamp, File.GetLastWriteTime(Proxy));
        }

        [Fact]
        public void ProxyWithoutTemplateIsUsed()
        {
            RunHost();
            // With the template gone, the proxy left by the first run must still serve every call.
            File.Delete(Template);

            AssertAllCallsReachProxy(RunHost());
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsLoadUntilMended()
        {
            RunHost();
            var good = File.ReadAllText(Template);
            File.WriteAllText(Template, "not C#");

            var output = RunHost();
            Assert.Contains("TypeInitializationException", output);
            Assert.Contains("Failed to compile assembly from source!", output);
            // A failed compile leaves no proxy on disk.
            Assert.False(File.Exists(Proxy));

            // Each run is a new process, so restoring the text lets the next load compile again.
            File.WriteAllText(Template, good);
            AssertAllCallsReachProxy(RunHost());
        }
    }
}
