/*
 * Replaces an application executable with a hash-checked new copy and restarts it, returning 0 on
 * success and 1 on failure. Main checks the arguments and the source hash, then waits for the
 * caller's process to exit. It copies the source to a temporary file, checks it again, and swaps
 * it in with a backup. A final hash check runs before the new version is launched. On any
 * exception it restores the backup if the swap happened, removes the temporary file, shows a
 * localized error and relaunches whatever executable exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class UpdateWorker
{
    [STAThread]
    private static int Main(string[] args)
    {
        // These start as null so the catch block can tell how far the update got; replaced is set
        // only after File.Replace succeeds.
        string executable = null;
        string temporary = null;
        string backup = null;
        bool replaced = false;
        try
        {
            // Arguments in order: parent process id, its expected start time in UTC ticks, target
            // path, source path, 64-digit hex SHA-256, and a language code.
            if (args.Length != 6 || !int.TryParse(args[0], out int parent) || !long.TryParse(args[1], out long expected) || !Regex.IsMatch(args[4], "^[a-fA-F0-9]{64}$"))
            {
                throw new ArgumentException("Invalid updater arguments");
            }
            executable = Path.GetFullPath(args[2]);
            string source = Path.GetFullPath(args[3]);
            // The two paths must differ, so the source is never copied onto itself.
            if (Path.GetFileName(executable) != "RealFat32.exe" || Path.GetFileName(source) != "RealFat32.exe" || executable.Equals(source, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid executable path");
            }
            Verify(source, args[4]);
            // GetProcessById throws ArgumentException when no process has that id, so an
            // already-exited parent lets the update continue.
            try
            {
                using (Process target = Process.GetProcessById(parent))
                {
                    // A start time more than one second off the expected value throws. For
                    // example, 12,000,000 ticks is 1.2 seconds.
                    if (Math.Abs(target.StartTime.ToUniversalTime().Ticks - expected) > TimeSpan.TicksPerSecond || !Wait(target))
                    {
                        throw new IOException("The application did not exit");
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            // A GUID suffix makes the temporary name unique, and the false argument makes the copy
            // fail rather than overwrite an existing file.
            temporary = executable + ".update-" + Guid.NewGuid().ToString("N") + ".tmp";
            backup = executable + ".previous";
            File.Copy(source, temporary, false);
            Verify(temporary, args[4]);
            // The old executable is kept as the ".previous" backup, which rollback copies back.
            File.Replace(temporary, executable, backup, true);
            replaced = true;
            Verify(executable, args[4]);
            ProcessStartInfo start = new ProcessStartInfo(executable);
            start.UseShellExecute = true;
            start.WorkingDirectory = Path.GetDirectoryName(executable);
            using (Process launched = Process.Start(start))
            {
                if (launched == null)
                {
                    throw new IOException("The updated application could not start");
                }
            }
            return 0;
        }
        catch (Exception exception)
        {
            try
            {
                if (replaced && File.Exists(backup))
                {
                    File.Copy(backup, executable, true);
                }
                if (temporary != null && File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
                // Only "es" and "pt" are recognized; any other value falls back to English.
                string message = args.Length > 5 && args[5] == "es" ? "No se pudo actualizar RealFat32. Se conserva la versión anterior." : args.Length > 5 && args[5] == "pt" ? "Não foi possível atualizar o RealFat32. A versão anterior foi mantida." : "RealFat32 could not be updated. The previous version was kept.";
                MessageBox.Show(message + "\n\n" + exception.Message, "RealFat32 · MelviNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (executable != null && File.Exists(executable))
                {
                    ProcessStartInfo restart = new ProcessStartInfo(executable);
                    restart.UseShellExecute = true;
                    Process.Start(restart);
                }
            }
            catch (Exception)
            {
            }
            return 1;
        }
    }

    private static bool Wait(Process target)
    {
        // This polls at most 600 times at 100 ms each, about 60 seconds. Refresh discards cached
        // process data before HasExited is read again.
        for (int i = 0; i < 600 && !target.HasExited; i++)
        {
            System.Threading.Thread.Sleep(100);
            target.Refresh();
        }
        return target.HasExited;
    }

    private static void Verify(string file, string hash)
    {
        using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 algorithm = SHA256.Create())
        {
            // BitConverter gives dash-separated uppercase pairs. Stripping the dashes leaves 64
            // hex digits, and the comparison ignores case, so lowercase input hashes still match.
            string found = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(found, hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SHA256 verification failed");
            }
        }
    }
}
