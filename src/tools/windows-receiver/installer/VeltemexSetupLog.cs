using System;
using System.Globalization;
using System.IO;
using System.Text;

internal sealed class VeltemexSetupLog : IDisposable
{
    private readonly object gate = new object();
    private readonly string path;
    private readonly StreamWriter writer;

    private VeltemexSetupLog(string path, StreamWriter writer)
    {
        this.path = path;
        this.writer = writer;
    }

    internal string Path
    {
        get { return path; }
    }

    internal static VeltemexSetupLog Create()
    {
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(programData))
        {
            throw new InvalidOperationException("The Windows ProgramData directory is unavailable.");
        }
        string logRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(programData, "Veltemex", "Setup"));
        System.IO.Directory.CreateDirectory(logRoot);
        string logPath = System.IO.Path.Combine(logRoot, "JallaNix-" +
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
            Guid.NewGuid().ToString("N") + ".log");
        FileStream stream = new FileStream(logPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        return new VeltemexSetupLog(logPath, new StreamWriter(stream, new UTF8Encoding(false)));
    }

    internal void Write(string tag, string message)
    {
        string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) +
            " [" + tag + "] " + VeltemexSetupText.OneLine(message);
        lock (gate)
        {
            writer.WriteLine(line);
            writer.Flush();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            writer.Dispose();
        }
    }
}
