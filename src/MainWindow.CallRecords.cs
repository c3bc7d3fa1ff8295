using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using FsRdpClient.Core;
using NAudio.Wave;
using PhoneNumbers;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using System.Runtime.Versioning;

namespace SoldeRio;
public partial class MainWindow : Window
{
    /// <summary>
    /// Positional record: immutable, with value equality over all four members including HistoryId.
    /// </summary>
    private sealed record ConferenceLeg(ContactEntry Contact, SIPUserAgent UserAgent, VoIPMediaSession MediaSession, Guid HistoryId);
    /// <summary>
    /// Same shape as ConferenceLeg, yet a distinct type, so a pending call never equals a leg.
    /// </summary>
    private sealed record PendingConferenceCall(ContactEntry Contact, SIPUserAgent UserAgent, VoIPMediaSession MediaSession, Guid HistoryId);
    /// <summary>
    /// Holds the SIPServerUserAgent and a SupportsAcousticText flag, but no media session.
    /// </summary>
    private sealed record WaitingIncomingCall(ContactEntry Contact, SIPUserAgent UserAgent, SIPServerUserAgent ServerAgent, Guid HistoryId, bool SupportsAcousticText);
    /// <summary>
    /// UserAgent is nullable, so code using it must handle a call that has only a media session.
    /// </summary>
    private sealed record PrivateCall(ContactEntry Contact, SIPUserAgent? UserAgent, VoIPMediaSession MediaSession, Guid HistoryId);
}
