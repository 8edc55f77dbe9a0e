using System;
using System.Diagnostics;
using System.IO;

namespace Talrevel.Services;

/// <summary>Appends to Talrevel\talrevel.log in the user's local application data, and to the debugger's output.</summary>
public static class AppLog
{
    private static readonly string LogFile = Path.Combine(
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talrevel")).FullName,
        "talrevel.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message} {ex}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        Debug.WriteLine(line);
        try
        {
            lock (LogFile) File.AppendAllText(LogFile, line + Environment.NewLine);
        }
        catch (IOException)
        {
            // A log that cannot be written never stops the app.
        }
    }
}
