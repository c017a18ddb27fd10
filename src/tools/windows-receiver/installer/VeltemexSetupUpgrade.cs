/*
 * Supplies the checks Main runs around the retirement and installation scripts. The ProgramData
 * state directory is inspected before retirement and rechecked afterwards. After installation, the
 * installed control centre is compared by SHA-256 with the extracted bundle's copy and then
 * launched. Paths come from Windows known folders, and each checked path is refused if it is a
 * reparse point.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

internal static class VeltemexSetupUpgrade
{
    /// <summary>
    /// Both state checks recompute this path, so the before and after checks inspect the same
    /// location.
    /// </summary>
    private static string PersistentStateRoot()
    {
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(programData))
        {
            throw new InvalidOperationException("The Windows ProgramData directory is unavailable.");
        }
        return Path.GetFullPath(Path.Combine(programData, "Veltemex", "Receiver"));
    }

    /// <summary>
    /// Returns true if the directory exists and false if nothing exists at the path. A file there,
    /// or a directory that is a reparse point, throws instead.
    /// </summary>
    internal static bool ValidatePersistentStateRoot()
    {
        string stateRoot = PersistentStateRoot();
        if (System.IO.File.Exists(stateRoot))
        {
            throw new System.IO.IOException("The protected Veltemex receiver state path is not a directory.");
        }
        if (System.IO.Directory.Exists(stateRoot))
        {
            if (VeltemexSetupArchive.IsReparsePoint(stateRoot))
            {
                throw new System.IO.IOException("The protected Veltemex receiver state path is a reparse point.");
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// When stateExisted is false, nothing is checked.
    /// </summary>
    internal static void AssertPersistentStatePreserved(bool stateExisted)
    {
        string stateRoot = PersistentStateRoot();
        if (stateExisted)
        {
            if (!System.IO.Directory.Exists(stateRoot) || VeltemexSetupArchive.IsReparsePoint(stateRoot))
            {
                throw new System.IO.IOException("The existing Veltemex receiver state was not preserved during upgrade.");
            }
        }
    }

    internal static void VerifyAndLaunchInstalledControlCenter(string bundledControlCenter, VeltemexSetupLog log)
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrEmpty(programFiles))
        {
            throw new InvalidOperationException("The Windows Program Files directory is unavailable.");
        }
        string installRoot = Path.GetFullPath(Path.Combine(programFiles, "Veltemex", "Receiver"));
        string installedControlCenter = Path.GetFullPath(Path.Combine(installRoot, "VeltemexReceiverControlCenter.exe"));
        // The install directory and the executable must both exist and neither may be a reparse
        // point.
        if (!System.IO.Directory.Exists(installRoot) ||
            VeltemexSetupArchive.IsReparsePoint(installRoot) ||
            !System.IO.File.Exists(installedControlCenter) ||
            VeltemexSetupArchive.IsReparsePoint(installedControlCenter))
        {
            throw new System.IO.IOException("The installed Veltemex Receiver Control Centre is missing or unsafe.");
        }
        // Matching hashes tie the installed executable to the exact bytes extracted from the
        // verified bundle.
        if (!System.IO.File.Exists(bundledControlCenter) ||
            VeltemexSetupArchive.IsReparsePoint(bundledControlCenter) ||
            !VeltemexSetupText.FixedTimeEquals(FileSha256(installedControlCenter), FileSha256(bundledControlCenter)))
        {
            throw new CryptographicException("The installed Veltemex Receiver Control Centre failed verification.");
        }

        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = installedControlCenter;
        info.WorkingDirectory = installRoot;
        // Shell execution starts the program apart from this console's redirected pipes.
        // Process.Start can return null when no new process is created. The handle is disposed at
        // once, and setup does not wait for the program.
        info.UseShellExecute = true;
        using (Process process = Process.Start(info))
        {
            if (process == null)
            {
                throw new InvalidOperationException("The installed Veltemex Receiver Control Centre could not be opened.");
            }
        }
        log.Write("LAUNCH", "Verified installed Receiver Control Centre opened after upgrade.");
    }

    /// <summary>
    /// Hashes the whole file into lowercase hex, the same format that FixedTimeEquals compares
    /// above.
    /// </summary>
    private static string FileSha256(string path)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha256 = SHA256.Create())
        {
            return VeltemexSetupText.LowerHex(sha256.ComputeHash(stream));
        }
    }
}
