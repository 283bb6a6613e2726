/*
 * Runs the setup executable with silent command-line arguments against a temp folder passed with
 * /dir:. It checks the exit code and the files installed or removed there, and Dispose deletes the
 * folder if setup left it behind.
 */
using System;
using System.IO;
using Xunit;

namespace IdsIfcValidator.Tests.Installer
{
    public class InstallerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ids-setup-" + Guid.NewGuid().ToString("N"));

        private static int RunSetup(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IdsIfcValidatorSetup.exe");
            // A separate AppDomain runs the executable's entry point in-process, hands back its
            // exit code from ExecuteAssembly, and is unloaded afterwards even when it throws.
            var domain = AppDomain.CreateDomain("setup-" + Guid.NewGuid().ToString("N"));
            try { return domain.ExecuteAssembly(exe, args); }
            finally { AppDomain.Unload(domain); }
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SilentInstallWritesAddinAndRemovesLegacy_UninstallRemovesIt()
        {
            // Seeds a legacy folder and a legacy .addin file that the install must remove.
            Directory.CreateDirectory(Path.Combine(_dir, "BelvaRa"));
            File.WriteAllText(Path.Combine(_dir, "IfcParamFiller.addin"), "<RevitAddIns/>");

            Assert.Equal(0, RunSetup("/silent", "/revit:2024", "/dir:" + _dir));

            var dll = Path.Combine(_dir, "IdsIfcValidator", "IdsIfcValidator.dll");
            Assert.Equal("IdsIfcValidator", System.Reflection.AssemblyName.GetAssemblyName(dll).Name);
            Assert.True(File.Exists(Path.Combine(_dir, "IdsIfcValidator", "BouncyCastle.Cryptography.dll")));
            // The manifest must point at the DLL through the IdsIfcValidator subfolder.
            Assert.Contains("IdsIfcValidator\\IdsIfcValidator.dll", File.ReadAllText(Path.Combine(_dir, "IdsIfcValidator.addin")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "BelvaRa")));
            Assert.False(File.Exists(Path.Combine(_dir, "IfcParamFiller.addin")));

            Assert.Equal(0, RunSetup("/silent", "/revit:2024", "/dir:" + _dir, "/uninstall"));
            // Uninstall removes everything it installed, leaving the folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
        }

        [Theory]
        [InlineData("/revit:2019")]
        [InlineData("/revit:2023,2024")]
        public void BadVersionArgumentsEndWithCode2(string revit)
        {
            // A version outside the accepted set, or a list of versions, ends with code 2 before
            // anything is created.
            Assert.Equal(2, RunSetup("/silent", revit, "/dir:" + _dir));
            Assert.False(Directory.Exists(_dir));
        }
    }
}
