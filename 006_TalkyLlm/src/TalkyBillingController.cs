namespace TalkyLlm;

/// <summary>
/// The host's billing state machine: a balance snapshot and the presentation notice (<see cref="Notice"/>).
/// No UI framework involved. The host draws <see cref="Notice"/> wherever it likes.
/// </summary>
public sealed class TalkyBillingController : IDisposable
{
    public string Notice { get; private set; } = "";

    private readonly ITalkyBilling? _billing;
    private readonly TalkyContext _context;
    private readonly string? _returnUrl;
    private readonly string? _title;
    private readonly string? _accent;
    private readonly string? _defaultSku;
    private readonly bool _disposeBilling;

    private Task<TalkyBillingStatus?>? _statusPending;
    private Task? _portalPending;
    private readonly CancellationTokenSource _cts = new();
    private TalkyBillingStatus? _snapshot;
    private bool _refreshOnFocus;
    private bool _refreshQueued;
    private bool _unavailable;

    public TalkyBillingController(ITalkyBilling? billing, TalkyContext context, string? returnUrl = null, string? title = null, string? accent = null, string? defaultSku = null, bool disposeBilling = false)
    {
        _billing = billing;
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _returnUrl = returnUrl;
        _title = title;
        _accent = accent;
        _defaultSku = defaultSku;
        _disposeBilling = disposeBilling;
    }

    /// <summary>False when no billing facade was injected (host added no billing UI).</summary>
    public bool Configured => _billing != null;

    /// <summary>True once the backend reported billing unavailable; stays set for this controller's lifetime.</summary>
    public bool Unavailable => _unavailable;

    /// <summary>
    /// These properties read unsynchronized fields. The controller expects to be driven from a
    /// single host thread.
    /// </summary>
    public bool IsRefreshing => _statusPending != null;

    public bool IsOpeningPortal => _portalPending != null;

    public bool CanOpenPortal => _billing != null && !_unavailable && _portalPending == null;

    public TalkyBillingStatus? Snapshot => _snapshot;

    /// <summary>True when the last finished snapshot has no usable backing (not sponsored, no positive balance).</summary>
    public bool NeedsCredit
    {
        get
        {
            if (_billing == null || _unavailable)
                return false;
            var s = _snapshot;
            // A balance of exactly zero already needs credit. No snapshot yet counts as not
            // needing it.
            return s != null && !s.Sponsored && s.AvailableMicrosUsd <= 0;
        }
    }

    /// <summary>Monotonic counter bumped whenever the request is credit-blocked, so the host can reopen its notice once per event.</summary>
    public int CreditLowSeq { get; private set; }

    /// <summary>HTTP status of the last finished error (portal or status), for the host detail line.</summary>
    public int? ErrorStatusCode { get; private set; }

    public void Refresh()
    {
        // At most one snapshot runs at a time, and the controller stops asking once billing was
        // reported unavailable.
        if (_billing == null || _unavailable || _statusPending != null)
            return;
        ClearNotice();
        // The task is only started here; the result is picked up by Tick or RefreshAsync.
        _statusPending = _billing.SnapshotAsync(_cts.Token);
    }

    public async Task RefreshAsync()
    {
        // Does nothing new when a refresh is already running, but still waits for that pending
        // one.
        Refresh();
        var pending = _statusPending;
        if (pending == null)
            return;
        try
        {
            await pending.ConfigureAwait(false);
        }
        catch
        {
            // surfaced through the finished status below
        }
        // FinishStatus also runs any refresh queued meanwhile.
        FinishStatus();
    }

    /// <summary>Opens the hosted portal in the browser, deferring the snapshot refresh to the next activation.</summary>
    public void OpenPortal()
    {
        // Opening is ignored while another portal open is pending or billing is unavailable.
        if (!CanOpenPortal || _billing == null)
            return;
        ClearNotice();
        _portalPending = _billing.OpenPortalAsync(new TalkyPortalSessionRequest
        {
            Context = _context,
            Title = _title,
            Accent = _accent,
            DefaultSku = _defaultSku,
            ReturnUrl = _returnUrl
        }, _cts.Token);
    }

    /// <summary>A gameplay-path request was just withheld for credit: show "credit_low" and refresh the snapshot.</summary>
    public void MarkCreditLow()
    {
        // Refresh clears the notice, so "credit_low" is set after it to survive.
        Refresh();
        Notice = "credit_low";
        ErrorStatusCode = null;
        CreditLowSeq++;
    }

    /// <summary>Drain finished background work; call from the host's update tick.</summary>
    public void Tick()
    {
        FinishStatus();
        FinishPortal();
    }

    /// <summary>Call when the host window regains focus; refreshes after a portal was opened.</summary>
    public void OnActivated()
    {
        if (!_refreshOnFocus)
            return;
        // With no billing the focus flag is dropped instead of lingering.
        if (_billing == null)
        {
            _refreshOnFocus = false;
            return;
        }
        // The flag is kept while a refresh is running, so a later activation still refreshes once
        // it has finished.
        if (_statusPending != null)
            return;
        _refreshOnFocus = false;
        Refresh();
    }

    /// <summary>Call when the app re-enters the foreground (mobile): refreshes now, or right after the pending refresh finishes.</summary>
    public void OnReturned()
    {
        _refreshOnFocus = false;
        if (_statusPending != null)
        {
            // The queued refresh runs when FinishStatus drains the current one, so the snapshot
            // reflects the state after returning.
            _refreshQueued = true;
            return;
        }
        Refresh();
    }

    public void Dispose()
    {
        // Cancelling aborts pending snapshot and portal work. Their tasks are not awaited here.
        _cts.Cancel();
        _cts.Dispose();
        if (_disposeBilling)
            (_billing as IDisposable)?.Dispose();
    }

    private void FinishStatus()
    {
        if (_statusPending == null || !_statusPending.IsCompleted)
            return;
        var task = _statusPending;
        _statusPending = null;
        // A null snapshot means billing is unavailable, which latches and silences further
        // refreshes.
        if (task.IsCompletedSuccessfully)
        {
            _snapshot = task.Result;
            _unavailable = task.Result == null;
            if (_unavailable)
                ClearNotice();
        }
        else
        {
            SetFailure(task, "billing_error");
        }
        // A queued refresh runs even after a failure.
        if (_refreshQueued)
        {
            _refreshQueued = false;
            Refresh();
        }
    }

    private void FinishPortal()
    {
        if (_portalPending == null || !_portalPending.IsCompleted)
            return;
        var task = _portalPending;
        _portalPending = null;
        if (task.IsCompletedSuccessfully)
        {
            Notice = "portal_opened";
            ErrorStatusCode = null;
            // The browser has the user away from the app, so the next activation refreshes the
            // balance.
            _refreshOnFocus = true;
        }
        else if (task.Exception?.GetBaseException() is TalkyBillingUnavailableException)
        {
            // A portal-side unavailable report latches the same way a null snapshot does.
            _unavailable = true;
            Notice = "billing_unavailable";
            ErrorStatusCode = null;
            // Touching Exception marks the fault as observed, so it is not reported as unobserved.
            _ = task.Exception; // observed
        }
        else
        {
            SetFailure(task, "portal_error");
        }
    }

    private void SetFailure(Task task, string notice)
    {
        // A cancellation shows "canceled" with no status code instead of the failure notice.
        if (task.IsCanceled)
        {
            Notice = "canceled";
            ErrorStatusCode = null;
            return;
        }
        var ex = task.Exception?.GetBaseException();
        Notice = notice;
        // Only gateway exceptions carry an HTTP status; other faults leave it null.
        ErrorStatusCode = ex is TalkyLlmException le ? le.StatusCode : null;
        _ = task.Exception; // observed
    }

    private void ClearNotice()
    {
        Notice = "";
        ErrorStatusCode = null;
    }
}
