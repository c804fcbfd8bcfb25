using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BridaTix.Tests
{
    /// <summary>
    /// Finding the components in HKCU's AssemblyFolders, naming their tabs, and waiting for
    /// Visual Studio to close.
    /// </summary>
    public class ComponentTests : IDisposable
    {
        const string Folders = "SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders";
        static readonly string[] Keys =
        {
            "Dart.PowerTCP.Zip", "Dart.PowerTCP.Mail", "Dart.PowerTCP.Zip.Trial",
            "Dart.PowerTCP.Emulation.Vt", "Dart.PowerTCP.Emulation.Vt.Trial", "Dart.PowerWEB.Upload", "Other.Vendor.Grid",
        };

        public ComponentTests()
        {
            Internals.ResetShared();
            foreach (string key in Keys)
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(Folders + "\\" + key))
                    rk.SetValue("", "/lib/" + key.ToLower());
        }

        public void Dispose()
        {
            foreach (string key in Keys)
                Registry.CurrentUser.DeleteSubKeyTree(Folders + "\\" + key, false);
            Internals.ResetShared();
        }

        static string[] Found(string assembly, bool install)
        {
            return Shared.GetAssemblyPaths(assembly, install).Cast<string>().Select(p => p.ToLower()).OrderBy(p => p).ToArray();
        }

        static string[] Files(params string[] keysAndFiles)
        {
            return keysAndFiles.Select(k => k.Contains("\\") ? "/lib/" + k.ToLower() : "/lib/" + k.ToLower() + "\\" + k.ToLower() + ".dll").OrderBy(p => p).ToArray();
        }

        [Fact]
        public void NoArgumentFindsEveryPrefixedKeysFiles()
        {
            Assert.Equal(Files("Dart.PowerTCP.Zip", "Dart.PowerTCP.Mail", "Dart.PowerTCP.Zip.Trial", "Dart.PowerWEB.Upload",
                "Dart.PowerTCP.Emulation.Vt\\Dart.PowerTCP.Emulation.Vt.dll", "Dart.PowerTCP.Emulation.Vt\\Dart.PowerTCP.Telnet.dll",
                "Dart.PowerTCP.Emulation.Vt.Trial\\Dart.PowerTCP.Emulation.Vt.Trial.dll", "Dart.PowerTCP.Emulation.Vt.Trial\\Dart.PowerTCP.Telnet.Trial.dll"),
                Found("All", true));
        }

        [Fact]
        public void AKeyOfTheWow64BranchIsReadThere()
        {
            const string key = "SOFTWARE\\Wow6432Node\\Microsoft\\.NETFramework\\AssemblyFolders\\Dart.PowerWEB.Upload";
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(key))
                rk.SetValue("", "/lib/wow64");
            try { Assert.Contains("/lib/wow64\\dart.powerweb.upload.dll", Found("Dart.PowerWEB.Upload", true)); }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void AKeyTakesTheOtherKeysOfItsLineAndEditionAndItselfOnlyWithInstall()
        {
            string[] others = Files("Dart.PowerTCP.Mail",
                "Dart.PowerTCP.Emulation.Vt\\Dart.PowerTCP.Emulation.Vt.dll", "Dart.PowerTCP.Emulation.Vt\\Dart.PowerTCP.Telnet.dll");
            Assert.Equal(others, Found("Dart.PowerTCP.Zip", false));
            Internals.ResetShared();
            Assert.Equal(others.Concat(Files("Dart.PowerTCP.Zip")).OrderBy(p => p), Found("Dart.PowerTCP.Zip", true));
            Assert.Equal("PowerTCP", Shared.ProductLine);
        }

        [Fact]
        public void ATrialKeyTakesTheTrialEmulationFilesOnly()
        {
            Assert.Equal(Files("Dart.PowerTCP.Emulation.Vt.Trial\\Dart.PowerTCP.Emulation.Vt.Trial.dll",
                "Dart.PowerTCP.Emulation.Vt.Trial\\Dart.PowerTCP.Telnet.Trial.dll"), Found("Dart.PowerTCP.Zip.Trial", false));
        }

        [Fact]
        public void TabNamesCarryTheEditionUnlessAProductLineIsSet()
        {
            Assert.Equal("PowerTCP", Shared.GetTabName("C:\\lib\\Dart.PowerTCP.Zip.dll"));
            Assert.Equal("PowerTCP (Trial)", Shared.GetTabName("C:\\lib\\Dart.PowerTCP.Zip.Trial.dll"));
            Assert.Equal("PowerWEB (Free)", Shared.GetTabName("C:\\lib\\Dart.PowerWEB.Upload.Free.dll"));
            Shared.ProductLine = "powersnmp";
            Assert.Equal("PowerSNMP", Shared.GetTabName("C:\\lib\\Dart.PowerTCP.Zip.Trial.dll"));
        }

        [Fact]
        public void ProductLineIsTheWordAfterThePrefixWithDotsOrSpaces()
        {
            Assert.Equal("powertcp", Shared.GetProductLine("Dart.PowerTCP.Zip"));
            Assert.Equal("powertcp", Shared.GetProductLine("Dart PowerTCP Zip"));
        }

        [Fact]
        public void DevEnvIsSeenOnlyWhileItRuns()
        {
            Assert.Equal(DialogResult.OK, Shared.CheckProcess());
            string devenv = Path.Combine(Path.GetTempPath(), "devenv");
            File.Copy("/bin/sleep", devenv, true);
            using (Process process = Process.Start(devenv, "30"))
            {
                System.Threading.Thread.Sleep(200);
                Assert.True((bool)Internals.Call(typeof(Shared), "DevEnvRunning"));
                process.Kill();
                process.WaitForExit();
            }
            Assert.False((bool)Internals.Call(typeof(Shared), "DevEnvRunning"));
        }
    }
}
