using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ProArtUpdateToast.Tests
{
    public class ProgramTests
    {
        private const string Installed = "B9ECED6F.ProArtCreatorCenter_1.1.2.0_x64__qmba6cd70vzyy";
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "ProArtUpdateToast.Tests." + Guid.NewGuid().ToString("N"));
        private static readonly string Launched = Path.Combine(Dir, "launched.txt");

        static ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "shell:appsFolder"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            var launcher = Path.Combine(Dir, "shell:appsFolder", "B9ECED6F.ProArtCreatorCenter_qmba6cd70vzyy!ProArtCreatorCenter");
            File.WriteAllText(launcher, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + Launched + ".tmp' && mv '" + Launched + ".tmp' '" + Launched + "'\n");
            Process.Start("chmod", "+x '" + launcher + "'").WaitForExit();
        }

        private static string Packages(string package)
        {
            var packages = Path.Combine(Dir, "packages.txt");
            File.WriteAllText(packages, package);
            return packages;
        }

        // Main in this process: a mono child that has just rewritten a registry value now and then aborts as it exits (see README)
        private static int RunInProcess(string package, params string[] args)
        {
            Environment.SetEnvironmentVariable("WINDOWS_PACKAGES", package == null ? null : Packages(package));
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        private static int Run(string package, params string[] args)
        {
            var packages = Packages(package);
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProArtUpdateToast.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Dir
            };
            info.EnvironmentVariables["WINDOWS_PACKAGES"] = packages;
            using (var p = Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Theory]
        [InlineData(Installed, "1.1.2.0")]
        [InlineData("Microsoft.WindowsCalculator_11.2.0.0_x64__8wekyb3d8bbwe", "0.0.0.0")]
        public void GetUWPVersionWritesTheInstalledVersion(string package, string expected)
        {
            Assert.Equal(0, RunInProcess(package, "/GetUWPVersion"));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ProArt Creator Hub"))
            {
                Assert.Equal(expected, key.GetValue("UWPVersion"));
            }
        }

        [Theory]
        [InlineData(Installed, 1)]
        [InlineData("B9ECED6F.ProArtCreatorCenter_1.1.1.9_x64__qmba6cd70vzyy", 0)]
        public void GetUWPInstallStateIsOneFromVersion112(string package, int expected)
        {
            Assert.Equal(expected, Run(package, "/Local", "/GetUWPInstallState"));
        }

        [Theory]
        [InlineData(new[] { "ShowToast", "1.2.0", "New version" }, "ShowToast\n1.2.0\nNew version\n")]
        [InlineData(new[] { "Open" }, "\n")]
        public void OtherArgumentsLaunchTheApp(string[] args, string expected)
        {
            File.Delete(Launched);
            Assert.Equal(0, Run(Installed, args));
            for (var i = 0; i < 100 && !File.Exists(Launched); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(expected, File.ReadAllText(Launched));
        }

        [Fact]
        public void WithoutThePackageTheExitCodeComesFromTheException()
        {
            Assert.Equal(new Exception().HResult, RunInProcess(null, "Open"));
        }

        [Theory]
        [InlineData("v1.1.2", "V1.1.2.0", 0)]
        [InlineData("1.1.10.0", "1.1.2.0", 1)]
        [InlineData("1.1.2.0.1", "1.1.2", 1)]
        [InlineData("1.1.1", "1.1.2.0", -1)]
        [InlineData("1.x.9", "1.0.9", 0)]
        public void CompareVersionComparesNumberByNumber(string current, string target, int expected)
        {
            Assert.Equal(expected, Program.CompareVersion(current, target));
        }
    }
}
