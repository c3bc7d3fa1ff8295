// Stand-in for the FSRdp client library (FsRdpClient.Core.Rooms): room ids as people type and read them.
using System.Text;

namespace FsRdpClient.Core.Rooms;

public static class RoomIdText
{
    /// <summary>
    /// A room id is ASCII letters and digits, kept in upper case. Spaces, '-', '.', '_' and '/' that
    /// a person types between groups are dropped; any other character refuses the whole text.
    /// </summary>
    public static bool TryNormalize(string? text, out string roomId)
    {
        var builder = new StringBuilder();
        foreach (var c in text ?? string.Empty)
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                builder.Append(char.ToUpperInvariant(c));
            }
            else if (!char.IsWhiteSpace(c) && c is not ('-' or '.' or '_' or '/'))
            {
                roomId = string.Empty;
                return false;
            }
        }

        roomId = builder.ToString();
        return roomId.Length > 0;
    }

    /// <summary>The room id in groups of three for reading ("123 456 789"); other text stays as it is.</summary>
    public static string FormatForDisplay(string text)
    {
        if (!TryNormalize(text, out var roomId))
        {
            return text;
        }

        var builder = new StringBuilder();
        for (var i = 0; i < roomId.Length; i++)
        {
            if (i > 0 && i % 3 == 0) builder.Append(' ');
            builder.Append(roomId[i]);
        }

        return builder.ToString();
    }
}
