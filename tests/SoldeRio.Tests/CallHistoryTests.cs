/*
 * Tests how CallHistory stores, orders, clears and deletes entries and when it raises Changed,
 * using a history file under a throwaway data folder. Each test instance makes its own temporary
 * folder and points XDG_DATA_HOME at it in the constructor. Dispose restores the old value and
 * deletes the folder, so no test sees another test's calls.
 */
namespace SoldeRio.Tests;

/// <summary>The tests point the user's local application data folder (XDG_DATA_HOME on Linux) at
/// a temporary folder; that is process-wide, so they run alone.</summary>
[CollectionDefinition(nameof(LocalAppDataCollection), DisableParallelization = true)]
public sealed class LocalAppDataCollection;

[Collection(nameof(LocalAppDataCollection))]
public sealed class CallHistoryTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the value from before the
    /// test changed it, which may be null.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public CallHistoryTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void CallsAreLoadedNewestFirstWithTheirResultFromTheFile()
    {
        // Missed is begun first and answered second, but answered is completed first, so the
        // expected order below follows Begin, not Complete.
        Guid missed = CallHistory.Begin(CallHistoryDirection.Incoming, "0301234", "Anna");
        Guid answered = CallHistory.Begin(CallHistoryDirection.Outgoing, "0895678", "Bernd");
        CallHistory.MarkConnected(answered);
        CallHistory.Complete(answered, CallHistoryResult.Completed);
        CallHistory.Complete(missed, CallHistoryResult.Missed);

        void AssertStored()
        {
            var entries = CallHistory.Load();
            Assert.Equal([answered, missed], entries.Select(entry => entry.Id));
            Assert.Equal([CallHistoryResult.Completed, CallHistoryResult.Missed], entries.Select(entry => entry.Result));
            // Only the answered call went through MarkConnected.
            Assert.NotNull(entries[0].ConnectedAt);
            Assert.Null(entries[1].ConnectedAt);
            Assert.All(entries, entry => Assert.NotNull(entry.EndedAt));
        }

        AssertStored();
        // Another folder holds no history; back in the first one, the file gives the calls again.
        string other = Directory.CreateTempSubdirectory().FullName;
        // Load comes back empty in a new folder, so the second AssertStored can only pass by
        // reading the file under _folder again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", other);
        Assert.Empty(CallHistory.Load());
        Directory.Delete(other, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        Assert.True(File.Exists(Path.Combine(_folder, "SoldeRio", "CallHistory.json")));
        AssertStored();
    }

    [Fact]
    public void ClearKeepsACallInProgress()
    {
        Guid finished = CallHistory.Begin(CallHistoryDirection.Incoming, "0301234", "Anna");
        Guid running = CallHistory.Begin(CallHistoryDirection.Outgoing, "0895678", "Bernd");
        CallHistory.Complete(finished, CallHistoryResult.Rejected);

        CallHistory.Clear();

        // The running call was never completed, so it is still in progress and survives Clear,
        // while the rejected call is removed.
        Assert.Equal([running], CallHistory.Load().Select(entry => entry.Id));
    }

    [Fact]
    public void DeleteRemovesOnlyThatEntry()
    {
        Guid first = CallHistory.Begin(CallHistoryDirection.Incoming, "0301234", "Anna");
        Guid second = CallHistory.Begin(CallHistoryDirection.Incoming, "0895678", "Bernd");

        CallHistory.Delete(first);

        Assert.Equal([second], CallHistory.Load().Select(entry => entry.Id));
    }

    [Fact]
    public void ChangedIsRaisedForEachChangeAndOnlyTheFirstOutcomeCompletesACall()
    {
        int changes = 0;
        void OnChanged() => changes++;
        CallHistory.Changed += OnChanged;
        try
        {
            Guid id = CallHistory.Begin(CallHistoryDirection.Incoming, "0301234", "Anna");
            // A null id matches no call, so nothing changes and Changed is not raised; the count
            // stays at the one raised by Begin.
            CallHistory.Complete(null, CallHistoryResult.Failed);
            Assert.Equal(1, changes);
            Assert.Equal(CallHistoryResult.InProgress, CallHistory.Load().Single().Result);

            CallHistory.Complete(id, CallHistoryResult.Cancelled);
            Assert.Equal(2, changes);

            // A later outcome of the same call changes nothing: the first one stands.
            CallHistory.Complete(id, CallHistoryResult.Failed);
            Assert.Equal(2, changes);
            Assert.Equal(CallHistoryResult.Cancelled, CallHistory.Load().Single().Result);
        }
        finally
        {
            // Changed is static, so the handler is removed even when an assertion fails, which
            // keeps it from counting changes in later tests.
            CallHistory.Changed -= OnChanged;
        }
    }
}
