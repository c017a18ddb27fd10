/*
 * Performs an unattended upgrade from a zip bundle, refusing any command-line argument and any
 * non-elevated session. The bundle is taken from the executable's directory or, if absent,
 * downloaded into a fresh temporary directory and checked against a built-in SHA-256. After
 * extraction, the bundle's installer script runs first in verify-only mode. The bundled uninstall
 * script then retires the current install, a check confirms the ProgramData state directory
 * survived, and the installer runs for real. On success the installed control centre is compared
 * with the bundled copy and launched. The finally block removes both temporary directories, and a
 * cleanup failure turns a zero exit code into 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;

internal static class JallaNixProgram
{
    /// <summary>
    /// Exit codes are 2 for any argument, 3 for a non-elevated session, 1 for any exception or
    /// cleanup failure, and otherwise the installer script's own exit code.
    /// </summary>
    private static int Main(string[] arguments)
    {
        // Rejecting every argument means the switches written below are the only ones the scripts
        // receive from this program.
        if (arguments == null || arguments.Length != 0)
        {
            Console.Error.WriteLine("JallaNix accepts no command-line values.");
            return 2;
        }
        if (!IsElevatedAdministrator())
        {
            Console.Error.WriteLine("JallaNix requires an elevated administrator session.");
            return 3;
        }

        // These start null so the finally block can tell which resources exist after a failure.
        // exitCode starts at 1 so an exception before installation never reports success.
        VeltemexSetupLog log = null;
        string extractionRoot = null;
        string downloadRoot = null;
        int exitCode = 1;
        try
        {
            log = VeltemexSetupLog.Create();
            Console.Out.WriteLine("Veltemex Receiver engineering setup started.");
            Console.Out.WriteLine("Persistent setup log: " + log.Path);
            log.Write("SETUP", "Unsigned engineering setup started. No enrolment or location data is accepted by this program.");

            // The adjacent bundle is looked for in the directory holding this executable's
            // assembly.
            string setupPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            string setupDirectory = Path.GetDirectoryName(setupPath);
            if (string.IsNullOrEmpty(setupDirectory))
            {
                throw new InvalidOperationException("The setup executable directory is unavailable.");
            }
            string bundlePath = Path.GetFullPath(Path.Combine(
                setupDirectory,
                "veltemex-windows-receiver-0.1.0-engineering.20260802.17.zip"));
            // The combined path must resolve directly inside the setup directory. The comparison
            // ignores case, as Windows paths do.
            if (!string.Equals(Path.GetDirectoryName(bundlePath), setupDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.InvalidDataException("The adjacent bundle path is invalid.");
            }
            bool downloadedBundle = false;
            if (!System.IO.File.Exists(bundlePath))
            {
                // A directory carrying the bundle's name is an error rather than a reason to
                // download.
                if (System.IO.Directory.Exists(bundlePath))
                {
                    throw new System.IO.InvalidDataException("The expected adjacent bundle path is not a regular file.");
                }
                // downloadRoot is assigned before the download starts, so the finally block
                // deletes it even when DownloadVerifiedBundle throws.
                downloadRoot = VeltemexSetupArchive.CreateFreshDownloadRoot();
                bundlePath = VeltemexSetupDownload.DownloadVerifiedBundle(
                    "https://veltemex.example/downloads/windows/receiver/veltemex-windows-receiver-0.1.0-engineering.20260802.17.zip",
                    "veltemex-windows-receiver-0.1.0-engineering.20260802.17.zip",
                    "74c738c186901029bd1b522f18be2aec269b3d2fbe8396f88c4344d24a01c003",
                    downloadRoot,
                    log);
                downloadedBundle = true;
            }
            // Assigned before extraction for the same reason: a failed extraction still gets its
            // directory removed.
            extractionRoot = VeltemexSetupArchive.CreateFreshExtractionRoot();
            // The returned path is used as the installer script, and the two sibling lookups below
            // resolve other files beside it in the extracted bundle.
            string installerScript = VeltemexSetupArchive.ExtractAndVerify(
                bundlePath,
                extractionRoot,
                "veltemex-windows-receiver-0.1.0-engineering.20260802.17",
                "74c738c186901029bd1b522f18be2aec269b3d2fbe8396f88c4344d24a01c003",
                log);
            string retirementScript = VeltemexSetupArchive.VerifiedBundleSibling(
                installerScript,
                "Uninstall-VeltemexReceiver.ps1");
            string bundledControlCenter = VeltemexSetupArchive.VerifiedBundleSibling(
                installerScript,
                "VeltemexReceiverControlCenter.exe");
            log.Write("VERIFY", (downloadedBundle ? "Downloaded" : "Adjacent") + " bundle SHA-256 and safe archive structure verified.");

            // The new bundle is validated before the existing install is touched. Each argument
            // string starts with a space because RunPowerShellScript appends it directly after the
            // quoted script path.
            int verificationCode = RunPowerShellScript(
                installerScript,
                " -AllowUnsignedEngineeringRelease -VerifyOnly",
                "bundle verification",
                log);
            if (verificationCode != 0)
            {
                throw new System.IO.InvalidDataException("The verified bundle failed its pre-upgrade validation.");
            }

            // This records whether state exists before retirement, so it can be required
            // afterwards. A file or reparse point at that path throws here, before anything is
            // changed.
            bool stateExisted = VeltemexSetupUpgrade.ValidatePersistentStateRoot();
            log.Write("UPGRADE", "New bundle preflight passed before the installed receiver was changed.");
            // A nonzero exit from the uninstall script stops the upgrade before the new installer
            // runs.
            int retirementCode = RunPowerShellScript(
                retirementScript,
                string.Empty,
                "state-preserving retirement",
                log);
            if (retirementCode != 0)
            {
                throw new InvalidOperationException("The installed receiver could not be retired safely.");
            }
            // If no state existed beforehand, this check passes whatever retirement did.
            VeltemexSetupUpgrade.AssertPersistentStatePreserved(stateExisted);
            log.Write("UPGRADE", "Existing program files retired; protected ProgramData state preserved.");

            // A nonzero installer code is logged and printed, not thrown, so Main returns that
            // exact code.
            exitCode = RunPowerShellScript(installerScript, " -AllowUnsignedEngineeringRelease", "installation", log);
            if (exitCode == 0)
            {
                // This runs only after a zero exit. If verification or launch throws, the catch
                // block resets exitCode to 1.
                VeltemexSetupUpgrade.VerifyAndLaunchInstalledControlCenter(bundledControlCenter, log);
                log.Write("RESULT", "Veltemex receiver installation completed successfully.");
                Console.Out.WriteLine("Veltemex receiver installation completed successfully.");
            }
            else
            {
                log.Write("RESULT", "Veltemex receiver installer exited with code " + exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                Console.Error.WriteLine("Veltemex receiver installation failed. Review the persistent setup log.");
            }
        }
        catch (Exception error)
        {
            // The exception text goes through SafeError before it is logged or printed. log is
            // still null if Create itself failed, so then only the console gets the message.
            string safeMessage = VeltemexSetupText.SafeError(error);
            if (log != null)
            {
                log.Write("ERROR", safeMessage);
            }
            Console.Error.WriteLine("JallaNix stopped safely: " + safeMessage);
            exitCode = 1;
        }
        finally
        {
            // Each cleanup has its own try, so one failure still lets the other cleanup run and
            // the log be disposed. A cleanup failure downgrades success to 1 but keeps any
            // existing nonzero code.
            if (!string.IsNullOrEmpty(extractionRoot))
            {
                try
                {
                    VeltemexSetupArchive.DeleteTreeWithoutFollowingReparsePoints(extractionRoot);
                    if (log != null) log.Write("CLEANUP", "Temporary extraction directory removed.");
                }
                catch (Exception cleanupError)
                {
                    if (log != null) log.Write("CLEANUP", "Temporary cleanup failed: " + VeltemexSetupText.SafeError(cleanupError));
                    Console.Error.WriteLine("Temporary setup cleanup was incomplete; review the persistent log.");
                    if (exitCode == 0) exitCode = 1;
                }
            }
            if (!string.IsNullOrEmpty(downloadRoot))
            {
                try
                {
                    VeltemexSetupArchive.DeleteTreeWithoutFollowingReparsePoints(downloadRoot);
                    if (log != null) log.Write("CLEANUP", "Temporary verified download removed.");
                }
                catch (Exception cleanupError)
                {
                    if (log != null) log.Write("CLEANUP", "Downloaded-bundle cleanup failed: " + VeltemexSetupText.SafeError(cleanupError));
                    Console.Error.WriteLine("Temporary setup cleanup was incomplete; review the persistent log.");
                    if (exitCode == 0) exitCode = 1;
                }
            }
            // The log is disposed last so both cleanup outcomes are recorded in it.
            if (log != null)
            {
                log.Dispose();
            }
        }
        return exitCode;
    }

    /// <summary>
    /// Returns true only when the current token is in the built-in Administrators role. Under UAC a
    /// filtered, non-elevated token reports false, so this serves as an elevation test. Security
    /// and access exceptions also count as not elevated.
    /// </summary>
    private static bool IsElevatedAdministrator()
    {
        try
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                if (identity == null)
                {
                    return false;
                }
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the script under Windows PowerShell from the system directory rather than from PATH,
    /// skipping profiles and interaction, and returns the script's exit code. Both the executable
    /// and the script must be existing files that are not reparse points. trustedArguments is
    /// appended verbatim, so callers pass either an empty string or text with a leading space.
    /// </summary>
    private static int RunPowerShellScript(string script, string trustedArguments, string operation, VeltemexSetupLog log)
    {
        string powerShellPath = Path.GetFullPath(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"));
        if (!System.IO.File.Exists(powerShellPath) || VeltemexSetupArchive.IsReparsePoint(powerShellPath))
        {
            throw new InvalidOperationException("The trusted system PowerShell executable is unavailable.");
        }
        if (!System.IO.File.Exists(script) || VeltemexSetupArchive.IsReparsePoint(script))
        {
            throw new System.IO.InvalidDataException("The verified bundle " + operation + " script is unavailable.");
        }
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = powerShellPath;
        info.Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " +
            VeltemexSetupText.QuoteWindowsArgument(script) + trustedArguments;
        info.WorkingDirectory = Path.GetDirectoryName(script);
        info.UseShellExecute = false;
        info.CreateNoWindow = false;
        // Standard input is redirected and closed right after start, so a script that reads input
        // gets end-of-stream instead of waiting. Output and error are redirected so each line can
        // be copied to both the log and the console.
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        using (Process process = new Process { StartInfo = info })
        {
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArguments)
            {
                // Data is null once the stream closes, and that final event is skipped.
                if (eventArguments.Data != null)
                {
                    log.Write("STDOUT", eventArguments.Data);
                    Console.Out.WriteLine(eventArguments.Data);
                }
            };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArguments)
            {
                if (eventArguments.Data != null)
                {
                    log.Write("STDERR", eventArguments.Data);
                    Console.Error.WriteLine(eventArguments.Data);
                }
            };

            if (!process.Start())
            {
                throw new InvalidOperationException("The verified bundle " + operation + " could not be started.");
            }
            process.StandardInput.Close();
            // Asynchronous reads start before WaitForExit so neither pipe can fill up and stall
            // the script. The parameterless WaitForExit also waits for the async handlers to
            // drain, so every line is logged before ExitCode is read.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

}
