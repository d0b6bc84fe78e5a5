/*
 * Runs the installer executable under mono, with HOME and Mono's registry path pointed at a
 * throwaway home, and answers its dialogs by pressing Return through xdotool. It checks package
 * verification, the installed file layout and removal, which must delete program files and
 * registry entries but keep user data. It also calls the private MotorPackage.Apply by reflection
 * on hand-built archives to check which PDF engine packages it refuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// The configuration folder name is taken from this test's own output path, so the installer
    /// build that matches the test build is used.
    /// </summary>
    static readonly string Exe = Path.Combine(Fixture.Root(), "DRAREVIO-Coletor-Instalar", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "DRAREVIO-Coletor-Instalar.exe");

    static int Setup(string home, string argument, params string[] dialogs)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + argument) { UseShellExecute = false, RedirectStandardError = true };
        info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registro");
        using (Process p = Process.Start(info))
        {
            foreach (string title in dialogs)
                using (Process answer = Process.Start(new ProcessStartInfo("timeout", "60 xdotool search --sync --onlyvisible --name \"" + title + "\" windowfocus --sync sleep 1 key Return") { UseShellExecute = false })) answer.WaitForExit();
            // Waits at most a minute for the installer, then returns its exit code.
            Assert.True(p.WaitForExit(60000)); return p.ExitCode;
        }
    }

    static void Key(string home, string key, string value)
    {
        // Creates the key in Mono's per-user registry tree under HOME, holding one string value
        // with the given name.
        string dir = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key); Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"), "<values><value name=\"" + value + "\" type=\"string\">x</value></values>");
    }

    [Fact]
    public void VerifyInstallAndRemoveKeepingData()
    {
        string home = Path.Combine(Path.GetTempPath(), "drarevio-home-" + Guid.NewGuid().ToString("N"));
        // Seeds the folder named by MONO_REGISTRY_PATH with the stub registry files, keeping their
        // relative paths.
        foreach (string f in Directory.GetFiles(Path.Combine(Fixture.Root(), "stubs", "registro"), "*", SearchOption.AllDirectories)) { string t = Path.Combine(home, "registro", f.Substring(Path.Combine(Fixture.Root(), "stubs", "registro").Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t); }
        Assert.Equal(0, Setup(home, "--verify-package"));
        // A normal install, confirming two dialogs, is expected to exit with code 1.
        Assert.Equal(1, Setup(home, "", "^Instalar DRAREVIO", "Coletor .+ instala"));
        string install = Path.Combine(home, ".local", "share", "Programs", "DRAREVIOColetorFiscal");
        Assert.Equal(new[] { "DRAREVIO.Coletor.exe", "DRAREVIO.Coletor.exe.config", "Desinstalar.exe" }, Directory.GetFiles(install).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "danfse.py", "fiscal_pdf.py", "python.exe", "python313._pth" }, Directory.GetFiles(Path.Combine(install, "MotorPDF-2.0")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // Writes the Run and uninstall entries that --remove is expected to delete.
        Key(home, "run", "DRAREVIOColetorFiscal"); Key(home, Path.Combine("uninstall", "drareviocoletorfiscal"), "DisplayName");
        // User data in the application's data folder must survive removal.
        string data = Path.Combine(home, ".local", "share", "DRAREVIO", "ColetorFiscal"); Directory.CreateDirectory(data); File.WriteAllText(Path.Combine(data, "catalog.json"), "[]");
        Assert.Equal(0, Setup(home, "--remove", "^DRAREVIO Coletor$"));
        Assert.False(Directory.Exists(install));
        Assert.DoesNotContain("DRAREVIOColetorFiscal", File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
        Assert.False(Directory.Exists(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "drareviocoletorfiscal")));
        Assert.True(File.Exists(Path.Combine(data, "catalog.json")));
    }

    static string Refusal(params string[] names)
    {
        MemoryStream inner = new MemoryStream(), outer = new MemoryStream();
        // leaveOpen keeps the memory streams usable after each writing archive is disposed, which
        // flushes its entries.
        using (ZipArchive zip = new ZipArchive(inner, ZipArchiveMode.Create, true)) foreach (string n in names) using (StreamWriter w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write("x");
        using (ZipArchive zip = new ZipArchive(outer, ZipArchiveMode.Create, true)) using (Stream s = zip.CreateEntry("motor.zip").Open()) inner.WriteTo(s);
        // Rewinds the outer archive before it is opened for reading.
        outer.Position = 0;
        using (ZipArchive zip = new ZipArchive(outer, ZipArchiveMode.Read))
        {
            MethodInfo apply = Assembly.LoadFrom(Exe).GetType("DralaTra.MotorPackage").GetMethod("Apply", BindingFlags.Static | BindingFlags.NonPublic);
            // Invoke wraps the exception thrown inside Apply in a TargetInvocationException, so
            // the inner exception's message is returned.
            return Assert.Throws<TargetInvocationException>(() => apply.Invoke(null, new object[] { zip.GetEntry("motor.zip"), Path.GetTempPath(), false, true })).InnerException.Message;
        }
    }

    [Fact]
    public void MotorPackageRefusesEscapingPathAndMissingFile()
    {
        // An entry path that climbs out with ../ is refused even when all required files are
        // present; without danfse.py the package is incomplete.
        Assert.Equal("Caminho inválido no motor PDF.", Refusal("python.exe", "python313._pth", "fiscal_pdf.py", "danfse.py", "../fora.py"));
        Assert.Equal("Motor de PDF incompleto.", Refusal("python.exe", "python313._pth", "fiscal_pdf.py"));
    }
}
