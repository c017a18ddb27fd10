using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public sealed class SetupTests : IDisposable
{
    private const string BundleName = "veltemex-windows-receiver-0.1.0-engineering.20260802.17";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "JallaNix.Tests-" + Guid.NewGuid().ToString("N"));

    public SetupTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RefusesCommandLineValuesAndUnprivilegedSessions()
    {
        string exe = CopyJallaNix(folder);
        Assert.Equal(2, Run("mono", Quote(exe) + " value", null)[0]);
        Assert.Equal(3, Run("setpriv", "--reuid=nobody --regid=nogroup --clear-groups mono " + Quote(exe), null)[0]);
    }

    [Fact]
    public void AdjacentBundleFailingTheCompiledHashStopsSafelyAndLeavesNoExtraction()
    {
        string exe = CopyJallaNix(folder);
        MakeBundle(Path.Combine(folder, BundleName + ".zip"), BundleName + "/Install-VeltemexReceiver.ps1");
        string temporary = Directory.CreateDirectory(Path.Combine(folder, "temp")).FullName;

        object[] result = Run("mono", Quote(exe), temporary);

        Assert.Equal(1, result[0]);
        Assert.Contains("JallaNix stopped safely: The release bundle failed its compiled SHA-256 check.", (string)result[2]);
        string logPath = Regex.Match((string)result[1], "Persistent setup log: (.*)").Groups[1].Value.Trim();
        string log = File.ReadAllText(logPath);
        File.Delete(logPath);
        Assert.Contains("[ERROR] The release bundle failed its compiled SHA-256 check.", log);
        Assert.Empty(Directory.GetFileSystemEntries(temporary));
    }

    [Fact]
    public void DownloadVerifiedBundleFetchesTheExactBundleFromTheReleaseHostStandIn()
    {
        string served = Directory.CreateDirectory(Path.Combine(folder, "served")).FullName;
        string zip = MakeBundle(Path.Combine(served, BundleName + ".zip"), BundleName + "/Install-VeltemexReceiver.ps1");
        string certificate = Path.Combine(folder, "certificate.pem");
        string key = Path.Combine(folder, "key.pem");
        Assert.Equal(0, Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=veltemex.example -addext " +
            "subjectAltName=DNS:veltemex.example -keyout " + Quote(key) + " -out " + Quote(certificate), null)[0]);
        string trusted = Convert.ToBase64String(new X509Certificate2(certificate).GetRawCertData());
        string standIn = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(standIn, "stubs", "release-server.py")))
        {
            standIn = Path.GetDirectoryName(standIn.TrimEnd('/'));
        }
        ProcessStartInfo info = new ProcessStartInfo("python3",
            Quote(Path.Combine(standIn, "stubs", "release-server.py")) + " " + Quote(served) + " " + Quote(certificate) + " " + Quote(key));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        string url = "https://veltemex.example/downloads/windows/receiver/" + BundleName + ".zip";
        string firstRoot = Directory.CreateDirectory(Path.Combine(folder, "first")).FullName;
        string secondRoot = Directory.CreateDirectory(Path.Combine(folder, "second")).FullName;
        using (Process server = Process.Start(info))
        {
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate presented, X509Chain chain, SslPolicyErrors errors)
                {
                    return presented != null && Convert.ToBase64String(presented.GetRawCertData()) == trusted;
                };
                Assert.NotNull(server.StandardOutput.ReadLine());

                string downloaded = VeltemexSetupDownload.DownloadVerifiedBundle(url, BundleName + ".zip", Sha256(zip), firstRoot, null);

                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(downloaded));
                Assert.Throws<CryptographicException>(delegate
                {
                    VeltemexSetupDownload.DownloadVerifiedBundle(url, BundleName + ".zip", new string('0', 64), secondRoot, null);
                });
                Assert.Empty(Directory.GetFileSystemEntries(secondRoot));
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                server.Kill();
            }
        }
    }

    [Fact]
    public void ExtractAndVerifyReturnsTheInstallerScriptWhoseSiblingsResolve()
    {
        string zip = MakeBundle(Path.Combine(folder, "bundle.zip"), BundleName + "/", BundleName + "/Install-VeltemexReceiver.ps1",
            BundleName + "/Uninstall-VeltemexReceiver.ps1", BundleName + "/VeltemexReceiverControlCenter.exe");
        string root = VeltemexSetupArchive.CreateFreshExtractionRoot();
        try
        {
            string installer = VeltemexSetupArchive.ExtractAndVerify(zip, root, BundleName, Sha256(zip), null);

            Assert.Equal(Path.Combine(root, BundleName, "Install-VeltemexReceiver.ps1"), installer);
            Assert.Equal("content of " + BundleName + "/Install-VeltemexReceiver.ps1", File.ReadAllText(installer));
            Assert.True(File.Exists(VeltemexSetupArchive.VerifiedBundleSibling(installer, "Uninstall-VeltemexReceiver.ps1")));
            Assert.Throws<InvalidDataException>(delegate { VeltemexSetupArchive.VerifiedBundleSibling(installer, "Missing.exe"); });
        }
        finally
        {
            VeltemexSetupArchive.DeleteTreeWithoutFollowingReparsePoints(root);
        }
    }

    [Fact]
    public void ExtractAndVerifyRefusesAWrongHashBeforeReadingAnyEntry()
    {
        string zip = MakeBundle(Path.Combine(folder, "bundle.zip"), BundleName + "/Install-VeltemexReceiver.ps1");
        string root = Directory.CreateDirectory(Path.Combine(folder, "root")).FullName;

        Assert.Throws<CryptographicException>(delegate { VeltemexSetupArchive.ExtractAndVerify(zip, root, BundleName, new string('0', 64), null); });
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Theory]
    [InlineData(BundleName + "/../x")]
    [InlineData("other/Install-VeltemexReceiver.ps1")]
    [InlineData(BundleName + "/install-veltemexreceiver.ps1")]
    public void ExtractAndVerifyRefusesUnsafeEntries(string entry)
    {
        string zip = MakeBundle(Path.Combine(folder, "bundle.zip"), BundleName + "/Install-VeltemexReceiver.ps1", entry);
        string root = Directory.CreateDirectory(Path.Combine(folder, "root")).FullName;

        Assert.Throws<InvalidDataException>(delegate { VeltemexSetupArchive.ExtractAndVerify(zip, root, BundleName, Sha256(zip), null); });
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void DeleteTreeRemovesALinkWithoutFollowingIt()
    {
        string outside = Directory.CreateDirectory(Path.Combine(folder, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "kept.txt"), "kept");
        string tree = Directory.CreateDirectory(Path.Combine(folder, "tree", "inner")).Parent.FullName;
        File.WriteAllText(Path.Combine(tree, "inner", "file.txt"), "gone");
        Assert.Equal(0, Run("ln", "-s " + Quote(outside) + " " + Quote(Path.Combine(tree, "inner", "link")), null)[0]);

        VeltemexSetupArchive.DeleteTreeWithoutFollowingReparsePoints(tree);

        Assert.False(Directory.Exists(tree));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(outside, "kept.txt")));
    }

    [Fact]
    public void QuoteWindowsArgumentEscapesQuotesAndTheBackslashesBeforeThem()
    {
        Assert.Equal("\"C:\\Setup Files\\a \\\"b\\\" c\\\\\\\"d\\\\\"",
            VeltemexSetupText.QuoteWindowsArgument("C:\\Setup Files\\a \"b\" c\\\"d\\"));
    }

    internal static string MakeBundle(string path, params string[] entries)
    {
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (string entry in entries)
            {
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                {
                    writer.Write(entry.EndsWith("/") ? string.Empty : "content of " + entry);
                }
            }
        }
        return path;
    }

    internal static string Sha256(string path)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            return VeltemexSetupText.LowerHex(sha256.ComputeHash(File.ReadAllBytes(path)));
        }
    }

    internal static object[] Run(string program, string arguments, string temporary)
    {
        ProcessStartInfo info = new ProcessStartInfo(program, arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        if (temporary != null)
        {
            info.EnvironmentVariables["TMPDIR"] = temporary;
        }
        using (Process process = Process.Start(info))
        {
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new object[] { process.ExitCode, output, error.Result };
        }
    }

    private static string CopyJallaNix(string destination)
    {
        string exe = Path.Combine(destination, "JallaNix.exe");
        File.Copy(typeof(VeltemexSetupArchive).Assembly.Location, exe);
        return exe;
    }

    private static string Quote(string path)
    {
        return "'" + path + "'";
    }
}
