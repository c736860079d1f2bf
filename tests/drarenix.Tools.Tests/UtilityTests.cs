/*
 * Checks the shared helpers one at a time: date parsing, string and enumerable extensions, reading
 * a stream with a timeout, enum descriptions, FeatureUsage and AsyncObservableCollection. The last
 * test makes QueueContext the current SynchronizationContext. Change notifications posted to it
 * wait until the test drains them, and the previous context is restored afterwards.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;

namespace drarenix.Tools.Tests;

/// <summary>The small helpers: DateTools, Extensions, EnumExtensions, FeatureUsage, AsyncObservableCollection.</summary>
public class UtilityTests
{
    /// <summary>
    /// Flags lets Easy | Hard form a value that matches no single member.
    /// </summary>
    [Flags]
    private enum Mode
    {
        [Description("Easy mode")] Easy = 1,
        Hard = 2,
    }

    /// <summary>A UI-like context: posted callbacks wait until the test runs them.</summary>
    private sealed class QueueContext : SynchronizationContext
    {
        /// <summary>
        /// Callbacks pile up here instead of running, so the test decides when, and on which
        /// thread, they run.
        /// </summary>
        public readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> Posted = new();

        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }

    [Fact]
    public void ParseDate_reads_the_listed_formats_then_the_culture_and_rejects_text()
    {
        // A colon-separated date, in the style EXIF uses.
        Assert.True(DateTools.ParseDate("2023:07:14 10:20:30", out DateTime exif));
        Assert.Equal(new DateTime(2023, 7, 14, 10, 20, 30), exif);
        // Twelve digits are read as yyyyMMddHHmm, so the seconds are zero.
        Assert.True(DateTools.ParseDate("202307141020", out DateTime compact));
        Assert.Equal(new DateTime(2023, 7, 14, 10, 20, 0), compact);
        Assert.True(DateTools.ParseDate("2023-07-14T10:20:30", out DateTime iso));
        Assert.Equal(exif, iso);
        // Text that matches neither the listed formats nor the culture returns false.
        Assert.False(DateTools.ParseDate("not a date", out _));
    }

    [Fact]
    public void String_extensions_count_and_replace_single_characters()
    {
        // Counts how often one character occurs, here two tildes.
        Assert.Equal(2, "1 4200|Anna~0 300|Jo~".Counts('~'));
        // Every character in the second string is replaced by the third. Passing null removes them
        // instead.
        Assert.Equal("a b c", "a-b_c".ReplaceAll("-_", " "));
        Assert.Equal("abc", "a-b_c".ReplaceAll("-_", null));
    }

    [Fact]
    public void Catch_swallows_only_the_exact_exception_type()
    {
        static IEnumerable<int> Failing()
        {
            yield return 1;
            throw new InvalidOperationException();
        }

        // The sequence yields 1, and the exception after it is swallowed because its exact type is
        // named.
        Assert.Equal([1], Failing().Catch(typeof(InvalidOperationException)));
        // A base type does not match, so the exception escapes once enumeration reaches it.
        Assert.Throws<InvalidOperationException>(() => Failing().Catch(typeof(Exception)).ToList());
    }

    [Fact]
    public async Task ReadAsyncWithTimeout_returns_the_bytes_read_or_zero_on_timeout()
    {
        var buffer = new byte[4];
        // Only three bytes are available, so the read returns 3 although 4 were asked for.
        Assert.Equal(3, await new MemoryStream([1, 2, 3]).ReadAsyncWithTimeout(buffer, 0, 4, default, 5000));

        using var server = new AnonymousPipeServerStream(PipeDirection.In);
        using var client = new AnonymousPipeClientStream(PipeDirection.Out, server.ClientSafePipeHandle);
        // Nothing is written, so only the timeout can end the wait; closing the client ends the read.
        Assert.Equal(0, await server.ReadAsyncWithTimeout(buffer, 0, 4, default, 100));
    }

    [Fact]
    public void Description_gives_the_attribute_text_else_the_name_and_empty_for_combined_flags()
    {
        Assert.Equal("Easy mode", Mode.Easy.Description());
        Assert.Equal("Hard", Mode.Hard.Description());
        // A combined flags value has no single member name, so Description returns an empty
        // string.
        Assert.Equal("", (Mode.Easy | Mode.Hard).Description());
    }

    [Fact]
    public void FeatureUsage_records_each_feature_once()
    {
        // A unique name keeps the count free of features other tests recorded in the shared list.
        string feature = $"export-{Guid.NewGuid():N}";
        FeatureUsage.AddFeature(feature);
        FeatureUsage.AddFeature(feature);
        Assert.Equal(1, FeatureUsage.GetFeatures().Count(f => f == feature));
    }

    [Fact]
    public void AsyncObservableCollection_raises_changes_from_other_threads_on_the_creating_context()
    {
        SynchronizationContext? previous = SynchronizationContext.Current;
        var ui = new QueueContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        try
        {
            var items = new AsyncObservableCollection<int>();
            var raisedOn = new List<SynchronizationContext?>();
            items.CollectionChanged += (_, _) => raisedOn.Add(SynchronizationContext.Current);

            items.Add(1);
            // A change made on the creating thread, under its context, is raised at once.
            Assert.Single(raisedOn);

            // A plain thread: Task.Wait could run a task inline on this thread.
            var worker = new Thread(() => items.Add(2));
            worker.Start();
            worker.Join();
            // The worker's change was posted to the queue and has not been raised yet.
            Assert.Single(raisedOn);
            while (ui.Posted.TryDequeue(out var post))
            {
                // Running the callbacks here raises them on the test thread, where ui is current.
                post.Callback(post.State);
            }

            // Both handlers ran while ui was current.
            Assert.Equal([ui, ui], raisedOn);
            Assert.Equal([1, 2], items);

            // Built where no context is current: changes made under one are raised at once, not lost.
            AsyncObservableCollection<int> plain = null!;
            var builder = new Thread(() => plain = new AsyncObservableCollection<int>());
            builder.Start();
            builder.Join();
            var changed = new List<string?>();
            plain.CollectionChanged += (_, _) => changed.Add("items");
            ((INotifyPropertyChanged)plain).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            plain.Add(3);
            // PropertyChanged for Count and Item[] is raised before CollectionChanged, all
            // synchronously, even though ui is current.
            Assert.Equal(["Count", "Item[]", "items"], changed);
            // Nothing was posted to ui for the collection built without a context.
            Assert.Empty(ui.Posted);
        }
        finally
        {
            // Restoring the previous context keeps QueueContext from affecting other tests that
            // run on this thread.
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
