/*
 * Runs real shell commands through ProcessTools and checks stdout capture, writing to a target
 * file, stderr appended on request, the returned Process, and programs that can't start. Shell
 * wraps a command for cmd on Windows and sh elsewhere. The large-output cases use WaitAsync with a
 * 20-second limit, so a child blocked on a full pipe fails the test instead of hanging it.
 */
using System.Diagnostics;

namespace drarenix.Tools.Tests;

/// <summary>ProcessTools running a real shell command.</summary>
public class ProcessToolsTests
{
    /// <summary>
    /// The sh form wraps the command in double quotes, so the commands used here contain none of
    /// their own.
    /// </summary>
    private static (string Prog, string Options) Shell(string command) =>
        OperatingSystem.IsWindows() ? ("cmd", "/c " + command) : ("sh", $"-c \"{command}\"");

    [Fact]
    public async Task ExecuteExternalAsync_returns_stdout_or_writes_it_to_the_target_file()
    {
        var (prog, options) = Shell("echo hello");
        Assert.Equal("hello", (await ProcessTools.ExecuteExternalAsync(prog, options, true)).Trim());

        string target = Path.Combine(Path.GetTempPath(), $"drarenix-out-{Guid.NewGuid():N}.txt");
        File.WriteAllText(target, "an earlier run's output");
        try
        {
            // With a target file, the call returns an empty string and the output replaces the
            // file's earlier contents.
            Assert.Equal("", await ProcessTools.ExecuteExternalAsync(prog, options, true, target));
            Assert.Equal("hello", File.ReadAllText(target).Trim());
        }
        finally
        {
            File.Delete(target);
        }

        // A target file that can't be made still drains stdout, so a chatty child doesn't block.
        string unwritable = Path.Combine(Path.GetTempPath(), $"drarenix-no-dir-{Guid.NewGuid():N}", "out.txt");
        // 200000 bytes is more than a pipe holds, so the call can only finish if stdout is read
        // even though nothing can be written.
        var (chatty, chattyOptions) = Shell("yes hello 2>/dev/null | head -c 200000");
        Assert.Equal("", await ProcessTools.ExecuteExternalAsync(chatty, chattyOptions, true, unwritable).WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(File.Exists(unwritable));
    }

    [Fact]
    public async Task ExecuteExternalAsync_appends_stderr_only_when_asked()
    {
        var (prog, options) = Shell("echo oops 1>&2");
        // Without addStdErrortooutput, stderr is dropped and the result is empty.
        Assert.Equal("", await ProcessTools.ExecuteExternalAsync(prog, options, true));
        string output = await ProcessTools.ExecuteExternalAsync(prog, options, true, addStdErrortooutput: true);
        // In the returned text, stderr follows a run of 39 tildes.
        Assert.Equal("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~oops", output.Trim());

        // More stderr than a pipe holds, written before stdout closes.
        var (loud, loudOptions) = Shell("yes oops 2>/dev/null | head -c 200000 1>&2; echo done");
        string both = await ProcessTools.ExecuteExternalAsync(loud, loudOptions, true, addStdErrortooutput: true).WaitAsync(TimeSpan.FromSeconds(20));
        // Worked: 200000 bytes of oops plus a newline, at 5 bytes each, is 40000 lines; stdout's
        // done comes first, then the 39 tildes and all of stderr.
        Assert.Equal("done\n" + new string('~', 39) + string.Concat(Enumerable.Repeat("oops\n", 40000)), both);
    }

    [Fact]
    public void ExecuteExternal_hands_back_the_running_process_with_its_output()
    {
        var (prog, options) = Shell("echo hello");
        using Process p = ProcessTools.ExecuteExternal(prog, options)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal("hello", output.Trim());
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public async Task A_program_that_cannot_start_gives_null_or_empty_output()
    {
        string missing = $"drarenix-no-such-program-{Guid.NewGuid():N}";
        // A program that can't be found and an empty program name both give null rather than
        // throwing; the async form returns an empty string.
        Assert.Null(ProcessTools.ExecuteExternal(missing, ""));
        Assert.Null(ProcessTools.ExecuteExternal("", ""));
        Assert.Equal("", await ProcessTools.ExecuteExternalAsync(missing, "", true));
    }
}
