using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeRio;

/// <summary>
/// Every call, kept in CallHistory.json in the user's local application data folder. Calls are
/// logged from SIP threads, so each change reads, changes and writes the file under one lock;
/// Changed is raised afterwards, outside the lock, on the thread that made the change.
/// </summary>
internal static class CallHistory
{
    private static readonly object _sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static event Action? Changed;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeRio", "CallHistory.json");

    /// <summary>All entries, newest first.</summary>
    public static IReadOnlyList<CallHistoryEntry> Load()
    {
        lock (_sync)
        {
            List<CallHistoryEntry> entries = Read();
            entries.Reverse();
            return entries;
        }
    }

    /// <summary>Adds an entry in progress and returns its id.</summary>
    public static Guid Begin(CallHistoryDirection direction, string number, string name)
    {
        var entry = new CallHistoryEntry(Guid.NewGuid(), direction, number, name, DateTime.Now);
        Update(entries => { entries.Add(entry); return true; });
        return entry.Id;
    }

    public static void MarkConnected(Guid id) =>
        Update(entries => Replace(entries, id, entry => entry with { ConnectedAt = DateTime.Now }));

    /// <summary>
    /// Sets the result and the end of a call in progress; a null id (no call recorded) does
    /// nothing. The first outcome stands: a call the user cancelled stays cancelled when its
    /// attempt ends later as failed.
    /// </summary>
    public static void Complete(Guid? id, CallHistoryResult result)
    {
        if (id is { } value)
        {
            Update(entries => Replace(entries, value, entry => entry.Result == CallHistoryResult.InProgress
                ? entry with { Result = result, EndedAt = DateTime.Now }
                : entry));
        }
    }

    public static void Delete(Guid id) => Update(entries => entries.RemoveAll(entry => entry.Id == id) > 0);

    /// <summary>Removes the finished entries; calls still in progress stay.</summary>
    public static void Clear() =>
        Update(entries => entries.RemoveAll(entry => entry.Result != CallHistoryResult.InProgress) > 0);

    private static bool Replace(List<CallHistoryEntry> entries, Guid id, Func<CallHistoryEntry, CallHistoryEntry> change)
    {
        int index = entries.FindIndex(entry => entry.Id == id);
        if (index < 0)
        {
            return false;
        }

        CallHistoryEntry changed = change(entries[index]);
        if (changed == entries[index])
        {
            return false;
        }

        entries[index] = changed;
        return true;
    }

    /// <summary>Applies a change to the stored entries (oldest first) and writes them when it
    /// reports a change.</summary>
    private static void Update(Func<List<CallHistoryEntry>, bool> change)
    {
        lock (_sync)
        {
            List<CallHistoryEntry> entries = Read();
            if (!change(entries))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, JsonOptions));
        }

        Changed?.Invoke();
    }

    private static List<CallHistoryEntry> Read() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<List<CallHistoryEntry>>(File.ReadAllText(FilePath), JsonOptions) ?? []
            : [];
}

internal sealed record CallHistoryEntry(
    Guid Id,
    CallHistoryDirection Direction,
    string Number,
    string DisplayName,
    DateTime StartedAt,
    DateTime? ConnectedAt = null,
    DateTime? EndedAt = null,
    CallHistoryResult Result = CallHistoryResult.InProgress);

/// <summary>A row of the call history list, with its texts ready for the list template.</summary>
internal sealed class CallHistoryViewItem
{
    private CallHistoryViewItem(CallHistoryEntry entry, string displayName)
    {
        Id = entry.Id;
        DisplayName = displayName;
        Number = entry.Number;
        DirectionText = entry.Direction == CallHistoryDirection.Incoming ? "Eingehend" : "Ausgehend";
        TimeText = entry.StartedAt.ToString("dd.MM.yy HH:mm");
        // Only a call that was connected and has ended has a duration, e.g. "3:07" or "1:02:03".
        DurationText = entry is { ConnectedAt: { } connected, EndedAt: { } ended }
            ? (ended - connected).ToString(ended - connected >= TimeSpan.FromHours(1) ? @"h\:mm\:ss" : @"m\:ss")
            : string.Empty;
        ResultText = entry.Result switch
        {
            CallHistoryResult.InProgress => "Läuft",
            CallHistoryResult.Completed => "Beendet",
            CallHistoryResult.Missed => "Verpasst",
            CallHistoryResult.Rejected => "Abgelehnt",
            CallHistoryResult.Failed => "Fehlgeschlagen",
            _ => "Abgebrochen"
        };
    }

    public Guid Id { get; }
    public string DisplayName { get; }
    public string Number { get; }
    public string DirectionText { get; }
    public string TimeText { get; }
    public string DurationText { get; }
    public string ResultText { get; }

    /// <summary>The name shown is the phone book's, else the one recorded with the call, else the
    /// number.</summary>
    public static CallHistoryViewItem FromEntry(CallHistoryEntry entry, string? contactName) =>
        new(entry, !string.IsNullOrWhiteSpace(contactName) ? contactName
            : !string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.DisplayName
            : entry.Number);
}
