/*
 * Turns game options into the services a game uses. TalkyGameOptions holds named option profiles
 * for dialogues, decisions and senses, plus connection and billing-portal settings.
 * TalkyGameServices builds either an offline set, where every profile maps to one shared echo
 * dialogue, or a remote set, where every dialogue, the LLM and the TTS all wrap one authenticated
 * client. Profile lookups ignore case and fall back to the "" default entry. Dispose releases the
 * billing controller and the client.
 */
namespace TalkyLlm;

public sealed class TalkyGameOptions
{
    public TalkyGameOptions(string shellId) { Context = new(shellId); }
    public TalkyContext Context { get; }
    /// <summary>
    /// Each profile map starts with an empty-key default entry and matches keys without regard to
    /// case, so "Guard" and "guard" share one profile.
    /// </summary>
    public IDictionary<string, TalkyDialogueOptions> Dialogues { get; } = new Dictionary<string, TalkyDialogueOptions>(StringComparer.OrdinalIgnoreCase) { [""] = new() };
    public IDictionary<string, TalkyDialogueOptions> Decisions { get; } = new Dictionary<string, TalkyDialogueOptions>(StringComparer.OrdinalIgnoreCase) { [""] = new() };
    public IDictionary<string, TalkyDialogueOptions> Senses { get; } = new Dictionary<string, TalkyDialogueOptions>(StringComparer.OrdinalIgnoreCase) { [""] = new() };
    public string? ServerUrl { get; set; }
    public string? PlayerToken { get; set; }
    public bool AmbientAuth { get; set; }
    public string? PortalReturnUrl { get; set; }
    public string? Title { get; set; }
    public string? Accent { get; set; }
    public string? DefaultSku { get; set; }
    /// <summary>
    /// Returns the stored profile, or creates and stores a new one, so callers can set it up in
    /// place with options.Dialogue("guard"). Decision and Sense below work the same way on their
    /// own maps.
    /// </summary>
    public TalkyDialogueOptions Dialogue(string brain = "") => Dialogues.TryGetValue(brain, out var value) ? value : Dialogues[brain] = new();
    public TalkyDialogueOptions Decision(string brain = "") => Decisions.TryGetValue(brain, out var value) ? value : Decisions[brain] = new();
    public TalkyDialogueOptions Sense(string brain = "") => Senses.TryGetValue(brain, out var value) ? value : Senses[brain] = new();
    public ITalkyLlmTransport? Transport { get; set; }
    public ITalkyBrowserOpener? BrowserOpener { get; set; }
}

public sealed class TalkyGameServices : IDisposable
{
    private readonly ITalkyLlm? _llm;
    private readonly IReadOnlyDictionary<string, ITalkyDialogue> _dialogues, _decisions, _senses;
    private TalkyGameServices(TalkyContext context, string? serverUrl, ITalkyLlm? llm, ITalkyTts? tts, IReadOnlyDictionary<string, ITalkyDialogue> dialogues, IReadOnlyDictionary<string, ITalkyDialogue> decisions, IReadOnlyDictionary<string, ITalkyDialogue> senses, TalkyBillingController billing)
    {
        Context = context; ServerUrl = serverUrl; _llm = llm; Tts = tts; _dialogues = dialogues; _decisions = decisions; _senses = senses; Billing = billing;
    }
    public TalkyContext Context { get; }
    public string? ServerUrl { get; }
    public bool HasBackend => _llm is not null;
    public ITalkyLlm? Llm => _llm;
    public ITalkyTts? Tts { get; }
    /// <summary>
    /// A null or unknown brain falls back to the "" entry, which Profiles always adds, so this
    /// lookup does not throw for a missing name.
    /// </summary>
    public ITalkyDialogue Dialogue(string? brain = null) => brain is not null && _dialogues.TryGetValue(brain, out var value) ? value : _dialogues[""];
    public ITalkyDialogue Decision(string? brain = null) => brain is not null && _decisions.TryGetValue(brain, out var value) ? value : _decisions[""];
    public ITalkyDialogue Sense(string? brain = null) => brain is not null && _senses.TryGetValue(brain, out var value) ? value : _senses[""];
    public TalkyBillingController Billing { get; }
    public static TalkyGameServices Offline(TalkyGameOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // A single echo instance serves every profile. With no URL, LLM or TTS, HasBackend is
        // false, and billing gets no client and a false flag.
        var echo = new TalkyEchoDialogue();
        return new(options.Context, null, null, null,
            Dialogues(options, _ => echo),
            Decisions(options, _ => echo),
            Profiles(options.Senses, _ => echo),
            new(null, options.Context, options.PortalReturnUrl, options.Title, options.Accent, options.DefaultSku, false));
    }
    public static TalkyGameServices FromEnvironment(TalkyGameOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // The URL comes from the environment variable before options.ServerUrl. The token does the
        // opposite: a non-blank options.PlayerToken wins over the environment.
        var url = TalkyEnvironment.Get(TalkyEnvironment.ServerUrl) ?? options.ServerUrl;
        var token = First(options.PlayerToken, TalkyEnvironment.Get(TalkyEnvironment.PlayerToken));
        // A missing or blank URL falls back to the offline set, so the token is not used.
        if (string.IsNullOrWhiteSpace(url)) return Offline(options);
        var remote = new TalkyAuthenticatedClient(url, options.Context, token, options.Transport, options.AmbientAuth);
        var billingClient = new TalkyBillingClient(remote, options.Context, options.BrowserOpener, false);
        // Setting TtsCache to "off", in any case, makes the client speak directly. Any other
        // value, or none, wraps it in CachedTalkyTts.
        var tts = string.Equals(TalkyEnvironment.Get(TalkyEnvironment.TtsCache), "off", StringComparison.OrdinalIgnoreCase) ? (ITalkyTts)remote : new CachedTalkyTts(remote, null);
        return new(options.Context, url, remote, tts,
            Dialogues(options, opts => new TalkyDialogue(remote, opts)),
            Decisions(options, opts => new TalkyDialogue(remote, opts)),
            Profiles(options.Senses, opts => new TalkyDialogue(remote, opts)),
            new(billingClient, options.Context, options.PortalReturnUrl, options.Title, options.Accent, options.DefaultSku, true));
    }
    private static IReadOnlyDictionary<string, ITalkyDialogue> Dialogues(TalkyGameOptions options, Func<TalkyDialogueOptions, ITalkyDialogue> make) => Profiles(options.Dialogues, make);
    private static IReadOnlyDictionary<string, ITalkyDialogue> Decisions(TalkyGameOptions options, Func<TalkyDialogueOptions, ITalkyDialogue> make) => Profiles(options.Decisions, make);
    /// <summary>
    /// Builds a fresh dialogue for each profile with the given factory. Because callers can remove
    /// the "" key from the mutable options map, the default is added back here when it is missing.
    /// </summary>
    private static IReadOnlyDictionary<string, ITalkyDialogue> Profiles(IDictionary<string, TalkyDialogueOptions> profiles, Func<TalkyDialogueOptions, ITalkyDialogue> make)
    {
        var result = new Dictionary<string, ITalkyDialogue>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in profiles) result[pair.Key] = make(pair.Value);
        if (!result.ContainsKey("")) result[""] = make(new());
        return result;
    }
    public void Dispose()
    {
        // Billing is disposed first. Offline services have a null _llm, so only billing is
        // released there.
        Billing.Dispose();
        if (_llm is IDisposable disposable) disposable.Dispose();
    }
    /// <summary>
    /// Returns a unless it is null or whitespace; otherwise returns b, even if b is blank too.
    /// </summary>
    private static string? First(string? a, string? b) => !string.IsNullOrWhiteSpace(a) ? a : b;
}
