/*
 * Checks the static Logger writing to a real file in a fresh temporary directory: level filtering,
 * holding entries while paused, dropping an oversized file at setup, and the ErrorLogged event.
 * Logger is shared across the process, so Dispose quits it and puts LoggingLevel back to Normal
 * before deleting the directory.
 */
namespace drarenix.Tools.Tests;

/// <summary>The static Logger writing a real file; each test quits it and resets the level after.</summary>
public sealed class LoggerTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("drarenix-logger-");

    public void Dispose()
    {
        Logger.Quit();
        Logger.LoggingLevel = LogLevel.Normal;
        _dir.Delete(true);
    }

    [Fact]
    public void Writes_the_file_filters_levels_and_flushes_paused_entries_on_continue()
    {
        // The logs subdirectory doesn't exist yet, and the file still ends up written there after
        // Setup.
        string path = Path.Combine(_dir.FullName, "logs", "App.log");
        // At Warn, normal and trace entries are dropped, and only Warn and above reach the file.
        Logger.LoggingLevel = LogLevel.Warn;
        Logger.Setup("App", path);
        Logger.Log("normal entry");
        Logger.Trace("trace entry");
        Logger.Log("warn entry", LogLevel.Warn);

        Logger.Pause();
        Logger.Log("paused entry", LogLevel.Error);
        // While paused the file is closed and the entry waits in memory.
        Assert.DoesNotContain("paused entry", File.ReadAllText(path));
        // Continue writes the held entry after the earlier ones, and Quit closes the file before
        // it is read.
        Logger.Continue();
        Logger.Quit();

        string text = File.ReadAllText(path);
        Assert.Equal(path, Logger.LogFilePath);
        Assert.Contains("[Warn] warn entry", text);
        Assert.Contains("[Error] paused entry", text);
        Assert.True(text.IndexOf("warn entry") < text.IndexOf("paused entry"));
        Assert.DoesNotContain("normal entry", text);
        Assert.DoesNotContain("trace entry", text);
    }

    [Fact]
    public void Setup_deletes_an_oversized_log_except_at_trace_level()
    {
        string path = Path.Combine(_dir.FullName, "Big.log");
        string old = new('x', 200);
        File.WriteAllText(path, old);

        // At Trace level the 200-byte file is kept even though it is over the 100-byte limit, and
        // new lines are appended after the old content.
        Logger.LoggingLevel = LogLevel.Trace;
        Logger.Setup("Big", path, maxSizeBytes: 100);
        Logger.Quit();
        Assert.StartsWith(old, File.ReadAllText(path));

        // At Normal the oversized file is deleted, and the new one contains the running line for
        // the given name.
        Logger.LoggingLevel = LogLevel.Normal;
        Logger.Setup("Big", path, maxSizeBytes: 100);
        Logger.Quit();
        string text = File.ReadAllText(path);
        Assert.DoesNotContain(old, text);
        Assert.Contains("Big running!", text);
    }

    [Fact]
    public void Only_errors_raise_ErrorLogged_and_Logexception_adds_the_inner_exception()
    {
        var errors = new List<string>();
        Action<string> handler = errors.Add;
        Logger.ErrorLogged += handler;
        try
        {
            // A warning raises no ErrorLogged; Logexception raises it twice, first with the
            // context and outer message, then with the inner exception.
            Logger.Log("just a warning", LogLevel.Warn);
            Logger.Logexception(new InvalidOperationException("outer", new IOException("inner")), "saving");
        }
        finally
        {
            Logger.ErrorLogged -= handler;
        }

        Assert.Equal(2, errors.Count);
        Assert.Contains("saving", errors[0]);
        Assert.Contains("outer", errors[0]);
        Assert.Contains("inner", errors[1]);
    }
}
