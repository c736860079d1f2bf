using System.Runtime.CompilerServices;
using System.Text;

namespace drarenix.Tools;

/// <summary>
/// Provides functionality to log a messages to a file or use with trace listner in VisualStudio real-time.
/// Uses a mutex to syncronize threads.
/// Usage.Logger.Log("This will be logged"); or Logger.Logexception("Text", Exception); as first line in a method.
/// </summary>
/// LoggingLevel = Trace when you develop your app, Normal for release version
public static class Logger
{
    /// <summary>
    /// level of logging from trace to only important messages
    /// </summary>
    public static LogLevel LoggingLevel { get; set; } = LogLevel.Normal;

    /// <summary>
    /// Event to get error messages for notification
    /// </summary>
    public static event Action<string> ErrorLogged;

    /// <summary>
    /// Event raised for every log entry that will be written (after level filtering).
    /// Subscribers receive the message text and level.
    /// </summary>
    public static event Action<string, LogLevel> EntryLogged;

    /// <summary>
    /// set the filepath for the logfile
    /// Standard path: ApplicationData/LogName/logs/LogName.log
    /// </summary>
    /// <param name="logname"></param>
    public static void Setup(string logname)
    {
        // With logname "App" this gives ApplicationData\DrareNix\App\logs\App.log.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrareNix", logname, "logs");
        var customLogPath = Path.Combine(path, logname + ".log");
        Setup(logname, customLogPath);
    }

    /// <summary>
    /// set the filepath for the logfile
    /// </summary>
    /// <param name="logname"></param>
    public static void Setup(string logname, string customLogPath, long maxSizeBytes = 6144000)
    {
        // The same lock guards Log, Pause and Continue, so a writer swap never interleaves with a
        // write.
        lock (FileLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(customLogPath));

                // The size cap is checked only here at setup, and never at Trace level, so Trace
                // keeps the full history. The default 6144000 bytes is 6000 KiB.
                if (maxSizeBytes > 0 && LoggingLevel > LogLevel.Trace)
                {
                    try
                    {
                        var fi = new FileInfo(customLogPath);
                        // An oversized file is deleted whole rather than trimmed, so the previous
                        // run's lines are gone.
                        if (fi.Exists && fi.Length > maxSizeBytes)
                        {
                            //delete the log-file, so that we have no memory issue and also no performance issue
                            fi.Delete();
                        }
                    }
                    catch
                    {
                        // ignored: not an issue if size-check fails, we just log into (maybe large) logfile. On next start, size-check will have worked, then.
                    }
                }

                // Calling Setup again closes the earlier writer before opening the new file.
                _writer?.Dispose();
                // AutoFlush pushes each line out as it is written, at the cost of one flush per
                // line.
                _writer = new StreamWriter(customLogPath, append: true, encoding: Encoding.UTF8) { AutoFlush = true };
                // The path is only updated after the writer opens; on failure it keeps its
                // previous value.
                LogFilePath = customLogPath;
            }
            catch (Exception)
            {
                // logging should not crash the app – fallback would be Trace only
            }
        }

        // These lines pass through normal level filtering, so with LoggingLevel at Warn or Error
        // they are dropped.
        Log("************** " + logname + " running!");
        Log("Log file: " + LogFilePath);
        Log("");
    }

    // pause/continue (pause while saving a game)
    private static StreamWriter _writer;
    /// <summary>
    /// Non-null exactly while paused; both Pause and Continue key off this.
    /// </summary>
    private static MemoryStream _pauseBuffer;

    public static void Pause()
    {
        lock (FileLock)
        {
            // This is a no-op without a writer or when already paused, so a second Pause cannot
            // replace the buffer and drop its lines.
            if (_writer == null || _pauseBuffer != null) return;
            // The file writer is flushed and closed, so the log file is not held open while
            // paused.
            _writer.Flush();
            _writer.Dispose();
            _pauseBuffer = new MemoryStream();
            // No BOM, so decoding the buffer at Continue does not insert a U+FEFF character
            // mid-log.
            _writer = new StreamWriter(_pauseBuffer, new UTF8Encoding(false)) { AutoFlush = true };
        }
    }

    public static void Continue()
    {
        lock (FileLock)
        {
            if (_pauseBuffer == null) return;
            string buffered = string.Empty;
            try
            {
                _writer?.Flush();
                // The whole buffer is decoded at once; lines are later written in their original
                // order with their original timestamps.
                buffered = System.Text.Encoding.UTF8.GetString(_pauseBuffer.ToArray());
            }
            catch { }

            // If the flush or decode fails, the buffered lines are lost, but the file is still
            // reopened.
            _writer?.Dispose();
            _pauseBuffer = null;
            _writer = null;

            try
            {
                // If the reopen fails, _writer stays null and later Log calls write nothing until
                // Setup runs again.
                _writer = new StreamWriter(LogFilePath, append: true, encoding: Encoding.UTF8) { AutoFlush = true };
                if (!string.IsNullOrEmpty(buffered)) _writer.Write(buffered);
            }
            catch (Exception)
            {
                //could not open log file to write
            }
        }
    }

    public static void Quit()
    {
        lock (FileLock)
        {
            // Quitting while paused drops the buffered lines without writing them to the file.
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
            _pauseBuffer = null;
        }
    }

    /// <summary>
    /// Gets the path to the currently used log file.
    /// </summary>
    public static string LogFilePath { get; private set; } = string.Empty;

    /// <summary>
    /// writes a log message to the log-file only
    /// </summary>
    /// <param name="line"></param>
    /// <param name="level"></param>
    public static void Log(string line, LogLevel level = LogLevel.Normal)
    {
        // Filtering follows the enum order Trace < Normal < Warn < Error. With LoggingLevel at
        // Warn, Normal entries are dropped and Warn and Error entries are kept.
        if (level < LoggingLevel)
            return;

        var thread = Thread.CurrentThread;
        // Local time with milliseconds, then the thread id padded to four digits; an unnamed
        // thread shows as "(0007-)".
        var output = $"{DateTime.Now:yyyyMMdd HH:mm:ss.fff} ({thread.ManagedThreadId:0000}-{thread.Name}) [{level}] {line}";

        lock (FileLock)
        {
            try
            {
                // With no writer, nothing is written, but both events below still fire.
                _writer?.WriteLine(output);
            }
            catch
            {
                // ignored: If something happens on logging (may be a disk on fire?!), ignore, no app crashes because of this...
            }
        }

        // The events fire outside the lock, so slow subscribers do not delay other threads'
        // writes. Subscribers get the bare line without timestamp.
        if (level == LogLevel.Error)
        {
            try
            {
                ErrorLogged?.Invoke(line);
            }
            catch
            {
                // ignored
            }
        }

        try
        {
            EntryLogged?.Invoke(line, level);
        }
        catch
        {
            // ignored: never let a logging subscriber (e.g. the log viewer) break app logging
        }
    }

    /// <summary>
    /// writes a log message to the log-file only
    /// </summary>
    /// <param name="line"></param>
    /// <param name="level"></param>
    public static void Log(ReadOnlySpan<char> line, LogLevel level = LogLevel.Normal)
    {
        // Checking the level before ToString avoids allocating a string for filtered entries.
        if (level < LoggingLevel)
            return;

        Log(line.ToString(), level);
    }

    /// <summary>
    /// writes a log message to the log-file only
    /// </summary>
    /// <param name="add">additional text to add after method info</param>
    /// <param name="memberName"></param>
    /// <param name="filePath"></param>
    /// <param name="lineNumber"></param>
    public static void Trace(string add = null, [CallerMemberName] string memberName = null, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
        // The early exit skips building the caller-info string when tracing is off.
        if (LoggingLevel > LogLevel.Trace)
            return;

        Log("Trace: " + add + " (" + ShortenPath(filePath) + "." + memberName + " Line " + lineNumber + ")", LogLevel.Trace);
    }

    /// <summary>
    /// writes a debug message to TRACE output
    /// </summary>
    /// <param name="text"></param>
    /// <param name="memberName"></param>
    /// <param name="filePath"></param>
    /// <param name="lineNumber"></param>
    public static void DebugPrint(string text, [CallerMemberName] string memberName = null, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
    }

    private static string ShortenPath(string filePath)
    {
        // A path containing "...\Visual Studio Projects\App\Main.cs" becomes "App\Main.cs"; the +1
        // skips the separator. A null path returns null.
        var pos = filePath?.IndexOf("Visual Studio Projects", StringComparison.OrdinalIgnoreCase);
        if (pos >= 0)
            return filePath.Substring(pos.Value + "Visual Studio Projects".Length + 1);

        return filePath;
    }

    /// <summary>
    /// this version of logexception got reversed in parameter-sequence: use the new one with exception FIRST
    /// </summary>
    /// <param name="text"></param>
    /// <param name="e"></param>
    public static void Logexception(string text, Exception e)
    {
        // Same as the exception-first overload, with the arguments swapped.
        Logexception(e, text);
    }

    /// <summary>
    /// writes any exception to the log file and outputs it to logfile and debug window
    /// </summary>
    /// <param name="e"></param>
    /// <param name="text"></param>
    public static void Logexception(Exception e, string text = "")
    {
        if (e != null)
        {
            Log("Exception: " + text + "\r\n" + e.Message + "\r\n" + e.StackTrace, LogLevel.Error);
            if (e.InnerException != null)
            {
                // Only the first inner exception is logged; deeper nested ones are not.
                Log("Inner-Exception: " + text + "\r\n" + e.InnerException.Message + "\r\n" + e.InnerException.StackTrace, LogLevel.Error);
            }
        }
        else
        {
            // A null exception is still logged at Error, so ErrorLogged fires for it.
            Log("Null-Exception: " + text, LogLevel.Error);
        }
    }

    /// <summary>
    /// to prevent syncronisation problems on logging
    /// </summary>
    private static readonly object FileLock = new object();
}
