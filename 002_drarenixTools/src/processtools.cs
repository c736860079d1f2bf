/*
 * Starts external programs and, in the async path, collects standard output either as a returned
 * string or streamed to a file, with stderr optionally appended after a separator line. Each run
 * is logged before starting and reported to telemetry with its outcome, exit code and duration. A
 * failed start is logged and yields an empty string or null instead of an exception.
 * ExecuteExternal hands the running Process to its caller, who then owns its redirected streams
 * and its disposal. The Explorer helpers pass a folder to the shell, first resolving a file path
 * to its containing folder.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace drarenix.Tools
{
    public static class ProcessTools
    {
        /// <summary>
        /// Shared pool, so the 64 KB copy buffer is rented per call rather than allocated each
        /// time.
        /// </summary>
        static ArrayPool<byte> samePool = ArrayPool<byte>.Shared;
        /// <summary>
        /// encoding picks how stdout is decoded: 1 is UTF-8, 2 UTF-16, 3 ASCII, 4 the platform
        /// default, other positive values fall back to UTF-8, and 0 or less leaves the process
        /// default. With wait false the method still returns only after stdout, and stderr if
        /// captured, reach end of stream; it just does not wait for exit.
        /// </summary>
        public static async Task<string>ExecuteExternalAsync(string prog, string options, bool wait, string stdOutTargetFile = "", int encoding = 0, bool addStdErrortooutput = false, string? workingDirectory = null)
        {
            Logger.Log("Program: " + prog + " " + options, LogLevel.Normal);
            string output = string.Empty;
            // An empty program name returns "" before any Process is created.
            if (string.IsNullOrEmpty(prog)) return  output;

            var p = new Process { StartInfo = new ProcessStartInfo() };

            Encoding enc =  Encoding.UTF8;
            switch (encoding)
            {
                case 1:
                    enc = Encoding.UTF8;
                    break;
                case 3:
                    enc = Encoding.ASCII;
                    break;
                case 2:
                    enc = Encoding.Unicode;
                    break;
                case 4:
                    enc = Encoding.Default;
                    break;

            }
            if (encoding > 0)
            {
                p.StartInfo.StandardOutputEncoding = enc;
                p.StartInfo.StandardInputEncoding = Encoding.Default;
            }
            p.StartInfo.FileName = prog;
            // Without a working directory the temp folder is used, so relative paths in options
            // resolve there.
            p.StartInfo.WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetTempPath() : workingDirectory;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.Arguments = options;
            p.StartInfo.RedirectStandardOutput = true;
            if (addStdErrortooutput) p.StartInfo.RedirectStandardError = true;

            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.CreateNoWindow = true;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                p.Start();
            }
            catch (Exception ex)
            {
                // A failed start returns "", the same result as an empty program name.
                p.Close();
                PmTelemetry.TrackException(
                    "pmtools.process.execute_async_start_exception",
                    ex,
                    PmTelemetry.Props(
                        ("program", Path.GetFileName(prog)),
                        ("wait", wait.ToString()))
                );
                Logger.Logexception(prog + " " + options, ex);
                return string.Empty;
            }

            // Stderr is read alongside stdout, so a child filling the stderr pipe never blocks.
            Task<string>? stdErrorTask = addStdErrortooutput ? p.StandardError.ReadToEndAsync() : null;
           
            if (!string.IsNullOrEmpty(stdOutTargetFile))
            {
                // The existing file is removed first because the FileStream below opens with
                // CreateNew, which throws if the file is still there.
                try { if (File.Exists(stdOutTargetFile)) await FileTools.TryDeleteFile(stdOutTargetFile, 3); }
                catch (FileNotFoundException) { }
                catch (Exception ex) { Logger.Logexception(stdOutTargetFile, ex); }

                int bufferSize = 64 * 1024; // 64 KB buffer
                var buffer = samePool.Rent(bufferSize);
                try
                {
                    // If the earlier delete failed, CreateNew throws here and the catch below
                    // drains the rest of stdout.
                    using var fs = new FileStream(stdOutTargetFile, FileMode.CreateNew);
                    using var w = new BinaryWriter(fs);

                    while (true)
                    {
                        // Raw bytes are copied from the base stream, so the chosen encoding does
                        // not apply to the file, and output stays empty in this path apart from
                        // any stderr.
                        int bytesRead = await p.StandardOutput.BaseStream.ReadAsync(buffer);
                        if (bytesRead <= 0) break;
                        w.Write(buffer, 0, bytesRead);
                    }
                }
                catch (Exception ex) 
                { 
                    Logger.Logexception(prog + " " + options, ex); 
                    // The rest of stdout is still drained, so the child never blocks on a full pipe.
                    await p.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                }
                finally
                {
                    samePool.Return(buffer, false);
                }
          
            }
            else
            {
                
                // Decoded with StandardOutputEncoding when an encoding was chosen above.
                output = await p.StandardOutput.ReadToEndAsync();
            }


            //check for stderrror, because it might be helpful to diagnose what happened
            if (stdErrorTask != null)
            {
                string stdError = await stdErrorTask;
                if (!string.IsNullOrEmpty(stdError))
                {
                    // The separator and stderr are appended with no newline between them and the
                    // stdout text.
                    output += "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~";
                    output += stdError;
                }
            }

            // Exit is awaited only after both streams are read, so the child cannot block on a
            // full pipe while the method waits for it.
            if (wait) await p.WaitForExitAsync();
            stopwatch.Stop();
            PmTelemetry.Track(
                "pmtools.process.execute_async_result",
                PmTelemetry.Props(
                    ("outcome", p.HasExited ? "exited" : "started"),
                    ("program", Path.GetFileName(prog)),
                    ("wait", wait.ToString()),
                    ("exit_code", p.HasExited ? p.ExitCode.ToString() : ""),
                    ("duration_ms", stopwatch.ElapsedMilliseconds.ToString()),
                    ("stdout_to_file", (!string.IsNullOrEmpty(stdOutTargetFile)).ToString())),
                "info"
            );
            // Close and Dispose release the handle and streams but do not stop the child, which
            // keeps running if it has not exited.
            p.Close();
            p.Dispose();
            return output;
        }


        /// <summary>
        /// Returns as soon as the child starts. With silent true both stdout and stderr are
        /// redirected, so the caller has to read them and dispose the returned Process;
        /// UseShellExecute keeps its .NET default of false, which redirection requires.
        /// </summary>
        public static Process? ExecuteExternal(string prog, string options, bool silent = true, string? workingDirectory = null)
        {
            Logger.Log("Program: " + prog + " " + options, LogLevel.Normal);

            //if the pogram name is empty, return null
            if (string.IsNullOrEmpty(prog)) return null;

            var p = new Process { StartInfo = new ProcessStartInfo() };
            p.StartInfo.FileName = prog;
            p.StartInfo.WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetTempPath() : workingDirectory;
            p.StartInfo.Arguments = options;

            //IF silent, encodign should be defined so non-visual cmds are no stopped
            if (silent)
            {
                p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
            }
            var stopwatch = Stopwatch.StartNew();
            try
            {
                p.Start();
            }
            catch (Exception ex)
            {
                p.Close();
                PmTelemetry.TrackException(
                    "pmtools.process.execute_start_exception",
                    ex,
                    PmTelemetry.Props(
                        ("program", Path.GetFileName(prog)),
                        ("silent", silent.ToString()))
                );
                Logger.Logexception(prog + " " + options, ex);
                return null;
            }

            // The measured duration covers only the Start call, not the child's run time.
            stopwatch.Stop();
            PmTelemetry.Track(
                "pmtools.process.execute_result",
                PmTelemetry.Props(
                    ("outcome", "started"),
                    ("program", Path.GetFileName(prog)),
                    ("silent", silent.ToString()),
                    ("duration_ms", stopwatch.ElapsedMilliseconds.ToString())
                ),
                "info"
            );

            return p;
        }

        /// <summary>
        /// Shell execution lets the operating system open the folder with its registered handler.
        /// Failures go to telemetry without the path and are rethrown only when raiseexceptions is
        /// true.
        /// </summary>
        public static void OpenFolderInExplorer(string folder, bool raiseexceptions = false)
        {
            if (string.IsNullOrEmpty(folder)) return;

            string quotedfolder = "\"" + folder + "\"";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = quotedfolder, UseShellExecute = true });
            }
            catch (Exception)
            {
                PmTelemetry.Track(
                    "pmtools.process.open_folder_result",
                    PmTelemetry.Props(("outcome", "failed")),
                    "warning"
                );
                // A bare throw keeps the original stack trace of the start failure.
                if (raiseexceptions) throw;
            }
        }
        /// <summary>
        /// An existing directory is opened as is; any other path is taken as a file and its parent
        /// opened, so a file in C:\docs opens C:\docs. A root path has no parent, so
        /// GetDirectoryName returns null and nothing opens.
        /// </summary>
        public static void OpenFileLocationInExplorer(string path, bool raiseexceptions = false)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // If the path is a directory, open it directly
            string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(folder)) return;

            OpenFolderInExplorer(folder, raiseexceptions);
        }
    }
}
