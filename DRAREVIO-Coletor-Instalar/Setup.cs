/*
 * Installs, verifies or removes a per-user desktop application whose files ship inside a manifest
 * resource zip named "payload.zip". Main acts on a single argument: --verify-package checks the
 * payload without writing, --uninstall asks the user and then relaunches a temp copy of itself
 * with --remove, and no argument runs the install. The install checks the framework, refuses to
 * continue while the app's mutex exists, and validates the payload before writing anything. It
 * then writes the nested engine archive through MotorPackage.Apply and the other entries beside
 * it, makes a Start menu shortcut and registers an uninstall entry under HKCU. MotorPackage.Apply
 * serves all three modes through its remove and verifyOnly flags, and every engine path it uses
 * passes through Target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DralaTra
{
    internal static class Setup
    {
        /// <summary>
        /// Per-user folder under local app data, so no administrator rights are needed; Remove
        /// rebuilds this same path by hand and refuses to run if the two differ, so both must
        /// change together.
        /// </summary>
        private static readonly string Install = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "DRAREVIOColetorFiscal");
        private static readonly string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DRAREVIOColetorFiscal";
        private static readonly string Shortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "DRAREVIO Coletor Fiscal.lnk");
        /// <summary>
        /// Top-level names Remove deletes, each also with its ".previous" and ".new" variants left
        /// by the replace-through-temp install step.
        /// </summary>
        private static readonly string[] Files = { "DRAREVIO.Coletor.exe", "DRAREVIO.Coletor.exe.config", "Desinstalar.exe" };

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            try
            {
                // Verify mode only validates; on failure the catch block writes the message to
                // stderr and returns 1 instead of showing a dialog.
                if (args.Length == 1 && args[0] == "--verify-package")
                {
                    ValidatePayload();
                    return 0;
                }
                if (args.Length == 1 && args[0] == "--remove")
                {
                    Remove();
                    return 0;
                }
                if (args.Length == 1 && args[0] == "--uninstall")
                {
                    if (MessageBox.Show("Remover o DRAREVIO Coletor deste usuário do Windows? Seus XMLs, configurações e certificados serão preservados.", "Desinstalar DRAREVIO Coletor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                    EnsureStopped();
                    // A running executable can't be deleted on Windows, so removal runs from a
                    // temp copy, which lets Desinstalar.exe in the install folder be deleted.
                    string copy = Path.Combine(Path.GetTempPath(), "DRAREVIO-Coletor-Desinstalar-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, copy);
                    Process.Start(new ProcessStartInfo(copy, "--remove") { UseShellExecute = true });
                    return 0;
                }
                if (MessageBox.Show("Instalar o DRAREVIO Coletor Fiscal 2.0 para validação?\r\n\r\nA instalação será apenas para este usuário, sem administrador. Não altera o antivírus, o firewall ou as configurações fiscais. A coleta automática e a inicialização com o Windows são opções do aplicativo.\r\n\r\nPasta: " + Install, "Instalar DRAREVIO Coletor Fiscal", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;

                // Order matters: every check comes before Directory.CreateDirectory, so a missing
                // framework, a running app or a bad payload leaves the disk untouched.
                EnsureFramework();
                EnsureStopped();
                ValidatePayload();
                Directory.CreateDirectory(Install);
                // The trailing separator stops a sibling such as "...\DRAREVIOColetorFiscal2\x"
                // from passing the StartsWith test below.
                string root = Path.GetFullPath(Install).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Checked after the folder exists; a linked install folder would send every later
                // write to wherever the link points.
                if ((File.GetAttributes(Install) & FileAttributes.ReparsePoint) != 0)
                    throw new Exception("A pasta de instalação não pode ser um vínculo. Solicite suporte DRAREVIO.");
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using (ZipArchive zip = new ZipArchive(resource, ZipArchiveMode.Read))
                {
                    // The engine goes into its own subfolder first; the loop then skips motor.zip,
                    // and ValidatePayload's entry count of 3 leaves only the two app files for it
                    // to write.
                    MotorPackage.Apply(zip.GetEntry("motor.zip"), Install, false, false);
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (entry.FullName == "motor.zip") continue;
                        string dest = Path.GetFullPath(Path.Combine(Install, entry.FullName));
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Caminho de pacote inválido.");
                        // The entry is copied to "<dest>.new" first, so a failed copy never
                        // damages the installed file; File.Replace then keeps the old one as
                        // "<dest>.previous".
                        string temp = dest + ".new";
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                            input.CopyTo(output);
                        if (File.Exists(dest)) File.Replace(temp, dest, dest + ".previous");
                        else File.Move(temp, dest);
                    }
                }
                string uninstaller = Path.Combine(Install, "Desinstalar.exe");
                // On a reinstall started from the installed Desinstalar.exe, the source and target
                // are the same file, so the copy is skipped.
                if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, uninstaller, true);

                Directory.CreateDirectory(Path.GetDirectoryName(Shortcut));
                // The .lnk is made through the WScript.Shell COM object with late binding, so no
                // interop assembly is needed.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic link = shell.CreateShortcut(Shortcut);
                link.TargetPath = Path.Combine(Install, "DRAREVIO.Coletor.exe");
                link.WorkingDirectory = Install;
                link.Description = "DRAREVIO Coletor Fiscal";
                link.Save();

                // HKCU entry that lists the app among installed programs; UninstallString runs
                // this same executable, copied as Desinstalar.exe, with --uninstall.
                using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    uninstall.SetValue("DisplayName", "DRAREVIO Coletor Fiscal");
                    uninstall.SetValue("DisplayVersion", "2.0.0");
                    uninstall.SetValue("Publisher", "DRAREVIO Soluções");
                    uninstall.SetValue("InstallLocation", Install);
                    uninstall.SetValue("DisplayIcon", Path.Combine(Install, "DRAREVIO.Coletor.exe"));
                    uninstall.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
                    uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                if (MessageBox.Show("Instalação concluída. Abrir o aplicativo para ativar a licença e cadastrar as empresas?", "DRAREVIO Coletor", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(Path.Combine(Install, "DRAREVIO.Coletor.exe"));
                return 0;
            }
            catch (Exception ex)
            {
                if (args.Length == 1 && args[0] == "--verify-package")
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
                MessageBox.Show(ex.Message, "DRAREVIO Coletor · instalação", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// A mutex with this name means the app is running for this user. If OpenExisting succeeds,
        /// the thrown message reaches the user; only the not-found exception is swallowed, and any
        /// other error from OpenExisting propagates.
        /// </summary>
        private static void EnsureStopped()
        {
            string name = "Local\\DRAREVIOColetorFiscal-" + Environment.UserName;
            try
            {
                using (Mutex mutex = Mutex.OpenExisting(name))
                    throw new Exception("Encerre o Coletor pelo ícone próximo ao relógio do Windows e tente novamente.");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
        }

        private static void EnsureFramework()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // A missing key or a Release value below 528040 fails the .NET Framework 4.8
                // requirement named in the message.
                if (key == null || Convert.ToInt32(key.GetValue("Release", 0)) < 528040)
                    throw new Exception("É necessário o Microsoft .NET Framework 4.8. Instale-o pelo Windows Update ou pelo site oficial da Microsoft e tente novamente.");
            }
        }

        /// <summary>
        /// Checks that the resource exists and has exactly three entries, runs the engine checks
        /// with verifyOnly so paths and sizes are tested without writing, and reads each app file
        /// in full.
        /// </summary>
        private static void ValidatePayload()
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (resource == null) throw new Exception("Pacote de instalação incompleto.");
                using (ZipArchive zip = new ZipArchive(resource, ZipArchiveMode.Read))
                {
                    if (zip.Entries.Count != 3) throw new Exception("Conteúdo do pacote inesperado.");
                    MotorPackage.Apply(zip.GetEntry("motor.zip"), Install, false, true);
                    foreach (string file in new [] { "DRAREVIO.Coletor.exe", "DRAREVIO.Coletor.exe.config" })
                    {
                        ZipArchiveEntry entry = zip.GetEntry(file);
                        // Each app file must be between 1 byte and 20 MiB by its declared length.
                        if (entry == null || entry.Length < 1 || entry.Length > 20L * 1024L * 1024L) throw new Exception("Arquivo do pacote inválido.");
                        using (Stream stream = entry.Open())
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            // Decompressing the whole entry surfaces corrupt data; a size below
                            // the declared length means the entry was cut short.
                            if (memory.Length != entry.Length) throw new Exception("Pacote truncado.");
                        }
                    }
                }
            }
        }

        private static void Remove()
        {
            EnsureStopped();
            // Guards against Install ever pointing elsewhere before files are deleted.
            string expected = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DRAREVIOColetorFiscal"));
            string actual = Path.GetFullPath(Install);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Pasta de instalação inválida.");
            if (Directory.Exists(actual))
            {
                if ((File.GetAttributes(actual) & FileAttributes.ReparsePoint) != 0)
                    throw new Exception("A pasta de instalação é um vínculo. Remoção cancelada.");
                // The payload's own engine listing drives deletion, so only files the installer
                // wrote are removed from the engine folder.
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using (ZipArchive zip = new ZipArchive(resource, ZipArchiveMode.Read))
                    MotorPackage.Apply(zip.GetEntry("motor.zip"), Install, true, false);
                foreach (string file in Files)
                    foreach (string suffix in new [] { "", ".previous", ".new" })
                    {
                        string path = Path.Combine(actual, file + suffix);
                        if (File.Exists(path)) File.Delete(path);
                    }
                // The folder is removed only when empty, so anything else left there survives.
                if (Directory.GetFileSystemEntries(actual).Length == 0) Directory.Delete(actual, false);
            }
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            // Clears the start-with-Windows value the app may have set; the false argument makes a
            // missing value a no-op.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                if (run != null) run.DeleteValue("DRAREVIOColetorFiscal", false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            MessageBox.Show("Aplicativo removido. Seus documentos, configurações e certificados foram preservados.", "DRAREVIO Coletor");
        }
    }

    internal static class MotorPackage
    {
        /// <summary>
        /// Engine subfolder name under the install folder; Apply writes and removes only beneath
        /// it.
        /// </summary>
        internal const string Folder = "MotorPDF-2.0";

        /// <summary>
        /// Maps a zip entry name to a full path under root, or throws. Names that are empty,
        /// rooted, contain ':' or have "..", "." or empty segments are rejected, so "a//b" and "a/"
        /// fail too. After the prefix test, each path from the target up to root that already
        /// exists is checked for a reparse point: for "lib/x.py" that means R\lib\x.py, R\lib and
        /// R.
        /// </summary>
        private static string Target(string root, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name) || name.Contains(":") ||
                name.Split('/', '\\').Any(p => p == ".." || p == "." || p == ""))
                throw new InvalidDataException("Caminho inválido no motor PDF.");
            string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(root, name));
            if (!target.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Pacote inválido.");
            // Qualquer parte que já exista no percurso também é ponto de
            // encadeamento, inclusive a pasta Motor quando ela mesma é vínculo.
            for (string p = target; p != null && (p.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || string.Equals(p, root, StringComparison.OrdinalIgnoreCase)); p = Path.GetDirectoryName(p))
            {
                if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Pasta de destino contém vínculo.");
            }
            return target;
        }

        /// <summary>
        /// Writes, deletes or only checks the engine files from the nested archive, with the mode
        /// chosen by remove and verifyOnly. The archive must be 1 byte to 110 MiB and is read from
        /// memory. A linked engine folder is refused before any entry is handled.
        /// </summary>
        internal static void Apply(ZipArchiveEntry packed, string install, bool remove, bool verifyOnly)
        {
            if (packed == null || packed.Length < 1 || packed.Length > 110L * 1024L * 1024L)
                throw new InvalidDataException("Motor de PDF ausente.");
            string root = Path.GetFullPath(Path.Combine(install, Folder));
            if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Pasta de destino inválida.");

            HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (MemoryStream inner = new MemoryStream())
            {
                using (Stream stream = packed.Open()) stream.CopyTo(inner);
                // The copy leaves the stream at its end, so it is rewound before ZipArchive reads
                // it.
                inner.Position = 0;
                using (ZipArchive zip = new ZipArchive(inner, ZipArchiveMode.Read))
                {
                    foreach (string required in new [] { "python.exe", "python313._pth", "fiscal_pdf.py", "danfse.py" })
                        if (zip.GetEntry(required) == null) throw new InvalidDataException("Motor de PDF incompleto.");
                    long total = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Directory entries have an empty Name and are skipped; folders are
                        // created from each file's parent instead.
                        if (entry.Name.Length == 0) continue;
                        string target = Target(root, entry.FullName);
                        total += entry.Length;
                        // Limits of 300 MiB total and 40 MiB per file use declared lengths and
                        // apply in every mode, so verification catches an oversized engine before
                        // any install.
                        if (total > 300L * 1024L * 1024L || entry.Length > 40L * 1024L * 1024L) throw new InvalidDataException("Motor PDF excede o limite.");
                        if (verifyOnly) continue;
                        string parent = Path.GetDirectoryName(target);
                        if (remove)
                        {
                            if (File.Exists(target)) File.Delete(target);
                            // Records every folder from the file's parent up to root, e.g. R\a\b,
                            // R\a and R, so empty ones can be removed at the end.
                            for (string sub = parent; sub != null && sub.Length >= root.Length; sub = Path.GetDirectoryName(sub)) parents.Add(sub);
                            continue;
                        }
                        Directory.CreateDirectory(parent);
                        // A unique ".part" name with FileMode.CreateNew means an existing file is
                        // never opened for this temp copy.
                        string temp = target + "." + Guid.NewGuid().ToString("N") + ".part";
                        try
                        {
                            using (Stream input = entry.Open()) using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                input.CopyTo(output);
                            if (new FileInfo(temp).Length != entry.Length) throw new InvalidDataException("Arquivo truncado.");
                            // No backup name is passed here, unlike the top-level files, so
                            // replaced engine files aren't kept.
                            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                    }
                }
            }
            // Longest paths first, so R\a\b is tried before R\a and R; a parent becomes empty only
            // after its children are deleted, and non-empty folders stay.
            if (remove)
                foreach (string path in parents.OrderByDescending(p => p.Length))
                    if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path, false);
        }
    }
}
