/*
 * Checks three parts of the application shell. The console writer feeding ThreadSafeLogger must
 * write each line with a millisecond timestamp and drop writes after Stop. SingleThreadWorker's
 * Stop must cancel an Invoke waiting behind a busy job. AppSettings must take defaults from its
 * schema and read back a change saved to the per-user local application data file.
 */
using CalvaVo;
using CalvaVo.Utilities;
using System.Text.RegularExpressions;
using Xunit;

namespace CalvaVo.Tests;

public class ShellTests
{
    [Fact]
    public void ConsoleLinesReachTheLogFileInOrderWithTimestamps()
    {
        // A unique temp name keeps repeated runs from sharing a log.
        string file = Path.Combine(Path.GetTempPath(), $"CalvaVo-{Guid.NewGuid():N}.log");
        try
        {
            var logger = new ThreadSafeLogger(file);
            var writer = TextWriter.Synchronized(new ConsoleLoggerWriter(logger));
            for (int i = 0; i < 200; i++)
                writer.WriteLine($"line {i}");
            // The file is read only after Stop, which must have written all 200 lines by then.
            logger.Stop();
            // Output after Stop (threads still writing at exit) is dropped without throwing.
            writer.WriteLine("late");

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(200, lines.Length);
            for (int i = 0; i < lines.Length; i++)
                Assert.Matches(new Regex($@"^\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}} line {i}$"), lines[i]);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void StopCancelsAnInvokeStillQueued()
    {
        var worker = new SingleThreadWorker();
        using var started = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        // The first job blocks on gate, keeping the worker busy. Any cancellation that job's
        // caller gets is swallowed.
        new Thread(() => { try { worker.Invoke(() => { started.Set(); gate.Wait(); }); } catch (OperationCanceledException) { } }) { IsBackground = true }.Start();
        started.Wait();
        Exception error = null;
        var caller = new Thread(() => { try { worker.Invoke(() => { }); } catch (Exception e) { error = e; } }) { IsBackground = true };
        caller.Start();
        // Waits until the caller thread is blocked, so that Stop runs while its Invoke is waiting.
        SpinWait.SpinUntil(() => caller.ThreadState.HasFlag(ThreadState.WaitSleepJoin));

        worker.Stop();
        // The gate opens only after Stop, so the queued job cannot have run first.
        gate.Set();

        Assert.True(caller.Join(5000));
        // The waiting call must fail with OperationCanceledException or a subclass.
        Assert.IsAssignableFrom<OperationCanceledException>(error);
    }

    [Fact]
    public void PreferencesStartFromTheSchemaAndAChangeIsReadBack()
    {
        // This is the real per-user file. Its contents are kept, then restored or the file deleted
        // in finally.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVo", "AppSettings.json");
        string kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            var settings = new AppSettings();
            settings.Load();
            // Integers from the schema come back as long, as Json.NET reads them.
            Assert.Equal(2L, settings.Categories["AI Profile"]["Cameras"].Value);
            Assert.Equal("OptimizeModels", settings.Categories["AI Profile"]["Optimize"].Default);

            settings.Categories["AI Profile"]["Cameras"].Value = 4;
            settings.Save();

            var reloaded = new AppSettings { Settings = File.ReadAllText(file) };
            reloaded.Load();
            // Convert is used because the saved 4 may come back as a long.
            Assert.Equal(4, Convert.ToInt32(reloaded.Categories["AI Profile"]["Cameras"].Value));
            Assert.Equal(1L, reloaded.Categories["AI Profile"]["Actors"].Value);
        }
        finally
        {
            if (kept != null)
                File.WriteAllText(file, kept);
            else
                File.Delete(file);
        }
    }
}
