/*
 * Downloads a release bundle over HTTPS into a given temporary directory and returns its path only
 * after status, length and SHA-256 all match. The file name and hash format are checked first. The
 * URL must be HTTPS on the fixed host and default port, carry no user info, query or fragment, and
 * have a path equal to the fixed prefix plus the file name. The body is streamed into a newly
 * created file while being hashed, under byte and elapsed-time limits. Any failure deletes the
 * partial file and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

internal static class VeltemexSetupDownload
{
    /// <summary>
    /// 134217728 is 128 × 1024 × 1024, or 128 MiB. It bounds both the declared Content-Length and
    /// the bytes actually read.
    /// </summary>
    private const long MaximumBundleBytes = 134217728L;
    /// <summary>
    /// Applies to the wait for the response and to each single read or write. The total limit below
    /// is measured from just before the request and checked before each read.
    /// </summary>
    private const int ResponseTimeoutMilliseconds = 30000;
    private const int TotalTimeoutMilliseconds = 180000;
    private const int CopyBufferBytes = 64 * 1024;
    private const string TrustedHost = "veltemex.example";
    private const string TrustedPathPrefix = "/downloads/windows/receiver/";

    internal static string DownloadVerifiedBundle(
        string downloadUrl,
        string expectedFileName,
        string expectedSha256,
        string downloadRoot,
        VeltemexSetupLog log)
    {
        // This is validated before the URL because the URL path comparison uses expectedFileName.
        if (!VeltemexSetupText.IsPortableName(expectedFileName) ||
            !expectedFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            !VeltemexSetupText.IsLowerHexSha256(expectedSha256))
        {
            throw new InvalidOperationException("The setup executable contains invalid download metadata.");
        }
        Uri uri;
        // For example, the right path on a non-default port, or with a query appended, fails here.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            !string.Equals(uri.AbsolutePath, TrustedPathPrefix + expectedFileName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The setup executable contains an untrusted bundle URL.");
        }
        string rootPath = Path.GetFullPath(downloadRoot);
        if (!System.IO.Directory.Exists(rootPath) || VeltemexSetupArchive.IsReparsePoint(rootPath))
        {
            throw new System.IO.IOException("The temporary download directory is missing or unsafe.");
        }
        // A name such as ..\x normalises outside rootPath and fails the prefix test. An existing
        // entry at the destination also fails, matching the CreateNew used below.
        string destination = Path.GetFullPath(Path.Combine(rootPath, expectedFileName));
        // Trimming and then appending one separator stops a root of C:\a\dl from matching a path
        // under C:\a\dl2.
        string trustedRoot = rootPath.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(trustedRoot, StringComparison.OrdinalIgnoreCase) ||
            System.IO.File.Exists(destination) ||
            System.IO.Directory.Exists(destination))
        {
            throw new System.IO.IOException("The temporary bundle destination is unsafe.");
        }

        Stopwatch timer = Stopwatch.StartNew();
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // Redirects are not followed, and decompression is off so the hashed bytes are exactly
            // the bytes sent.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Timeout = ResponseTimeoutMilliseconds;
            request.ReadWriteTimeout = ResponseTimeoutMilliseconds;
            request.KeepAlive = false;
            request.UserAgent = "JallaNix/1";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Any status other than 200, including an unfollowed redirect, is rejected.
                // Comparing the response URI with the request URI rejects content served from
                // another location.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.ResponseUri == null ||
                    !string.Equals(response.ResponseUri.AbsoluteUri, uri.AbsoluteUri, StringComparison.Ordinal))
                {
                    throw new System.IO.InvalidDataException("The release bundle endpoint did not return the exact requested file.");
                }
                // A missing Content-Length reads as -1, so it is refused along with an empty body.
                if (response.ContentLength <= 0L || response.ContentLength > MaximumBundleBytes)
                {
                    throw new System.IO.InvalidDataException("The release bundle size is missing or outside the safe download bound.");
                }
                using (Stream source = response.GetResponseStream())
                {
                    if (source == null)
                    {
                        throw new System.IO.IOException("The release bundle response contained no data stream.");
                    }
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] buffer = new byte[CopyBufferBytes];
                        long totalBytes = 0L;
                        while (true)
                        {
                            // The time limit is checked only between reads, and a single blocked
                            // read is bounded by ReadWriteTimeout.
                            if (timer.ElapsedMilliseconds > TotalTimeoutMilliseconds)
                            {
                                throw new TimeoutException("The release bundle download exceeded its total time bound.");
                            }
                            int count = source.Read(buffer, 0, buffer.Length);
                            if (count == 0)
                            {
                                break;
                            }
                            // Written this way the comparison cannot overflow. For example, with
                            // 134152192 bytes already read, a full 65536-byte chunk reaches
                            // exactly the limit and is accepted, while one more byte afterwards
                            // throws.
                            if (totalBytes > MaximumBundleBytes - count)
                            {
                                throw new System.IO.InvalidDataException("The release bundle exceeded its safe download bound.");
                            }
                            output.Write(buffer, 0, count);
                            // Each chunk is hashed as it is written, so the file is never reread.
                            // The output arguments only receive a copy of the input.
                            sha256.TransformBlock(buffer, 0, count, buffer, 0);
                            totalBytes = checked(totalBytes + count);
                        }
                        // The empty final block completes the hash so sha256.Hash can be read.
                        sha256.TransformFinalBlock(new byte[0], 0, 0);
                        // Flush(true) pushes the data to disk before the length and hash decide
                        // whether to keep the file.
                        output.Flush(true);
                        // A body that ends early leaves the loop normally and is caught here.
                        if (totalBytes != response.ContentLength)
                        {
                            throw new System.IO.EndOfStreamException("The release bundle length did not match its HTTPS response.");
                        }
                        string actualSha256 = VeltemexSetupText.LowerHex(sha256.Hash);
                        if (!VeltemexSetupText.FixedTimeEquals(actualSha256, expectedSha256))
                        {
                            throw new CryptographicException("The downloaded release bundle failed its compiled SHA-256 check.");
                        }
                    }
                }
            }
            // After the streams close, the destination must still be an ordinary file and not a
            // reparse point.
            if (!System.IO.File.Exists(destination) || VeltemexSetupArchive.IsReparsePoint(destination))
            {
                throw new System.IO.IOException("The verified release bundle was not stored as an ordinary file.");
            }
            if (log != null)
            {
                log.Write("DOWNLOAD", "Release-specific bundle downloaded from veltemex.example and SHA-256 verified.");
            }
            return destination;
        }
        catch
        {
            // Every failure, including length and hash mismatches, removes the file. A delete
            // error is swallowed so the original exception is rethrown, and Main's finally block
            // still removes the download directory.
            if (System.IO.File.Exists(destination))
            {
                try { System.IO.File.Delete(destination); }
                catch (Exception) { }
            }
            throw;
        }
    }
}
