// Stand-in for SIPSorcery (SIPSorcery.SIP.App): only the members SoldeRio uses, with SIPSorcery's
// names and signatures. Without a SIP stack no call connects and every registration fails.
using System.Net;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

public interface IMediaSession
{
    SDP? CreateOffer(IPAddress? connectionAddress);

    SDP? CreateAnswer(IPAddress? connectionAddress);
}

public interface ISIPClientUserAgent;

public interface ISIPServerUserAgent;

public delegate void SIPCallResponseDelegate(ISIPClientUserAgent uac, SIPResponse? sipResponse);

public delegate void SIPUASDelegate(ISIPServerUserAgent uas, SIPRequest cancelRequest);

public class SIPCallDescriptor
{
    public string From;
    public string? AuthUsername;

    public SIPCallDescriptor(
        string username,
        string password,
        string uri,
        string from,
        string to,
        string? routeSet,
        List<string>? customHeaders,
        string? authUsername,
        SIPCallDirection callDirection,
        string contentType,
        string? content,
        IPAddress? mangleIPAddress)
        => (From, AuthUsername) = (from, authUsername);
}

public class SIPServerUserAgent : ISIPServerUserAgent
{
    private readonly SIPRequest _request;
    private SIPResponse? _lastResponse;

    internal SIPServerUserAgent(SIPRequest request) => _request = request;

#pragma warning disable CS0067 // Raised for a received CANCEL; nothing is received without a SIP stack.
    public event SIPUASDelegate? CallCancelled;
#pragma warning restore CS0067

    /// <summary>True once a final response (an answer or a rejection) has been given.</summary>
    internal bool IsFinished => _lastResponse is { } response && (int)response.Status >= 200;

    /// <summary>Takes a provisional (1xx) response until the call is finished; others are ignored.</summary>
    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase, string[]? customHeaders, string? progressContentType, string? progressBody)
    {
        if (!IsFinished && (int)progressStatus is >= 100 and < 200) _lastResponse = Respond(progressStatus, reasonPhrase);
    }

    /// <summary>Takes a failure (3xx to 6xx) response once; the call is finished from then on.</summary>
    public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase)
    {
        if (!IsFinished && (int)failureStatus >= 300) _lastResponse = Respond(failureStatus, reasonPhrase);
    }

    /// <summary>Only an answered call has a dialogue to end; none is ever answered here.</summary>
    public void Hangup(bool clientHungup) { }

    private SIPResponse Respond(SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse(status, reasonPhrase ?? status.ToString());
        response.Header.CallId = _request.Header.CallId;
        response.Header.From = _request.Header.From;
        response.Header.To = _request.Header.To;
        response.Header.CSeqMethod = _request.Method;
        return response;
    }
}

public class SIPUserAgent : IDisposable
{
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy) { }

    /// <summary>Set when a call connects, which never happens without a SIP stack.</summary>
    public SIPDialogue? Dialogue { get; }

    public bool IsCallActive => Dialogue is not null;

#pragma warning disable CS0067 // Raised by a SIP stack for a connected or ringing call; there is none.
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action<string>? OnTransferNotify;
    public event SIPCallResponseDelegate? ClientCallAnswered;
    public event SIPCallResponseDelegate? ClientCallRinging;
#pragma warning restore CS0067

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest) => new(inviteRequest);

    /// <summary>
    /// The answer is described as SIPSorcery does, but without a SIP stack no 200 OK goes out and
    /// no ACK comes back, so no dialogue forms and the call is not answered.
    /// </summary>
    public Task<bool> Answer(SIPServerUserAgent uas, IMediaSession mediaSession)
    {
        if (!uas.IsFinished) mediaSession.CreateAnswer(null);
        return Task.FromResult(false);
    }

    /// <summary>The offer is described as SIPSorcery does, but no INVITE can be sent: not connected.</summary>
    public Task<bool> Call(SIPCallDescriptor callDescriptor, IMediaSession mediaSession)
    {
        mediaSession.CreateOffer(null);
        return Task.FromResult(false);
    }

    /// <summary>A malformed destination throws, as in SIPSorcery; otherwise as the other overload.</summary>
    public Task<bool> Call(string dst, string username, string password, IMediaSession mediaSession)
    {
        SIPURI.ParseSIPURIRelaxed(dst);
        mediaSession.CreateOffer(null);
        return Task.FromResult(false);
    }

    /// <summary>No call attempt is ever pending, so there is nothing to cancel.</summary>
    public void Cancel() { }

    /// <summary>No call is ever established, so there is nothing to hang up.</summary>
    public void Hangup() { }

    public Task SendDtmf(byte key) => throw new InvalidOperationException("No call is active to send DTMF on.");

    /// <summary>
    /// A transfer needs an established dialogue; there never is one. The program also hands over
    /// the credentials for a challenged REFER, after the custom headers, so this takes them too.
    /// </summary>
    public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct, string[]? customHeaders = null,
        string? username = null, string? password = null)
        => Task.FromResult(false);

    public void Dispose() { }
}

public class SIPRegistrationUserAgent
{
    private readonly SIPURI _sipAccountAOR;
    private readonly string _registrarHost;
    private volatile bool _stopped;

#pragma warning disable CS0067 // Raised on a registrar's answer; none can come without a SIP stack.
    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
#pragma warning restore CS0067
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;

    public SIPRegistrationUserAgent(
        SIPTransport sipTransport,
        SIPEndPoint? outboundProxy,
        SIPURI sipAccountAOR,
        string authUsername,
        string password,
        string? realm,
        string registrarHost,
        SIPURI contactURI,
        int expiry,
        string[]? customHeaders,
        int maxRegistrationAttemptTimeout = 60,
        int registerFailureRetryInterval = 300,
        int maxRegisterAttempts = 3,
        bool exitOnUnequivocalFailure = true)
        => (_sipAccountAOR, _registrarHost) = (sipAccountAOR, registrarHost);

    /// <summary>
    /// Reports, on another thread, that the registration failed for want of a SIP stack (no
    /// response); a Stop before that keeps the report back.
    /// </summary>
    public void Start()
    {
        _stopped = false;
        Task.Run(() =>
        {
            if (!_stopped)
                RegistrationFailed?.Invoke(_sipAccountAOR, null,
                    $"Anmeldung bei {_registrarHost} nicht möglich: Diese Ausgabe enthält keinen SIP-Stack (Platzhalter für SIPSorcery).");
        });
    }

    public void Stop(bool sendZeroExpiryRegister = true) => _stopped = true;
}
