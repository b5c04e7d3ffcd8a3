/*
 * Starts the external updater executable as a separate process. Command-line arguments tell it
 * which process to wait for, which installer to open, the expected hash and the version. The
 * executable is searched next to this assembly and in nearby Updater folders. Success only means
 * the process was started; errors come back as a result with a message rather than an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EvviLin.Updates
{
    internal sealed class UpdateLaunchResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Entrega ao BELRAVEL.Updater a instalação adiada: o instalador só abre após o Revit fechar.
    /// A instalação continua manual.
    /// </summary>
    internal static class UpdateInstallerLauncher
    {
        private const string UpdaterExeName = "BELRAVEL.Updater.exe";

        public static UpdateLaunchResult PrepareInstallAfterRevitCloses(UpdateInfo update, string installerPath)
        {
            try
            {
                if (update == null) return Fail("Metadados da atualização não informados.");
                if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                {
                    return Fail("O instalador baixado não foi encontrado.");
                }

                string updaterExe = FindUpdaterExecutable();
                if (string.IsNullOrWhiteSpace(updaterExe) || !File.Exists(updaterExe))
                {
                    return Fail("O componente BELRAVEL.Updater.exe não foi encontrado ao lado da DLL do BELRAVEL. " +
                                "Ele deverá ser incluído no próximo instalador do BELRAVEL Electric Tools.");
                }

                // The updater waits for this process id, the Revit process hosting the add-in,
                // before it opens the installer.
                int revitPid = Process.GetCurrentProcess().Id;
                // Example: pid 1234 with installer C:\U\setup.exe gives --wait-pid 1234
                // --installer "C:\U\setup.exe", followed by the quoted hash and version.
                string args = "--wait-pid " + revitPid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                              " --installer " + Quote(installerPath) +
                              " --sha256 " + Quote(update.Sha256 ?? string.Empty) +
                              " --version " + Quote(update.LatestVersion ?? string.Empty);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = updaterExe,
                    Arguments = args,
                    WorkingDirectory = Path.GetDirectoryName(updaterExe) ?? Environment.CurrentDirectory,
                    UseShellExecute = true
                };

                // Process.Start can return null when no new process is started; that case is
                // reported as a failure.
                Process process = Process.Start(psi);
                if (process == null) return Fail("O Windows não conseguiu iniciar o BELRAVEL Updater.");

                return new UpdateLaunchResult { Success = true };
            }
            catch (Exception ex)
            {
                return Fail("Não foi possível preparar a instalação automática: " + ex.Message);
            }
        }

        /// <summary>
        /// Search order is the assembly's folder, then its Updater subfolder, then an Updater
        /// folder in the assembly folder, its parent and its grandparent; depth 0 repeats the
        /// subfolder check. For an assembly in X\A\B this tries X\A\B\Updater, X\A\Updater and
        /// X\Updater. Returns empty when nothing is found.
        /// </summary>
        internal static string FindUpdaterExecutable()
        {
            try
            {
                string executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                string adjacent = Path.Combine(executingDir, UpdaterExeName);
                if (File.Exists(adjacent)) return adjacent;

                string bundled = Path.Combine(executingDir, "Updater", UpdaterExeName);
                if (File.Exists(bundled)) return bundled;

                // Fallback: sobe até três níveis procurando uma pasta Updater.
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(executingDir);
                    for (int depth = 0; depth < 3 && dir != null; depth++, dir = dir.Parent)
                    {
                        string fromRoot = Path.Combine(dir.FullName, "Updater", UpdaterExeName);
                        if (File.Exists(fromRoot)) return fromRoot;
                    }
                }
                catch
                {
                    // Cai no fallback vazio.
                }
            }
            catch
            {
                // Fallback vazio.
            }

            return string.Empty;
        }

        /// <summary>
        /// Quotes a value by Windows command-line rules. Backslashes before a quote are doubled and
        /// the quote is escaped. Trailing backslashes are doubled so they do not escape the closing
        /// quote, e.g. C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string Quote(string value)
        {
            string safe = value ?? string.Empty;
            safe = Regex.Replace(safe, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            safe = Regex.Replace(safe, "(\\\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
            return "\"" + safe + "\"";
        }

        private static UpdateLaunchResult Fail(string message)
        {
            return new UpdateLaunchResult
            {
                Success = false,
                ErrorMessage = message ?? string.Empty
            };
        }
    }
}
