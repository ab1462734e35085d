/*
 * Produces one character design per roster row by asking an author model for JSON under a strict
 * schema, then having a separate reviewer model audit it under its own schema. GenerateAsync and
 * ReviseAsync share one loop: build a request from the shared context, the assignment text and the
 * last attempt's feedback, parse the reply, run ReviewAsync, and return on a passing audit. Parse
 * errors, audit-format errors and reviewer findings all become the next attempt's feedback, for at
 * most three attempts. A failed model call from AskAsync is not retried and escapes at once.
 * CharacterDesignAudit validates the reviewer reply and turns its findings into that feedback
 * text.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TalkyLlm;

namespace GameRunner;

/// <summary>Structured design-review result. Only findings feed the next design attempt.</summary>
public sealed class CharacterDesignAudit
{
    /// <summary>
    /// Holds the reviewer's parsed object. Instances come only from Read, so every finding stored
    /// here already has a non-blank target and message.
    /// </summary>
    private readonly JsonObject _root;

    private CharacterDesignAudit(JsonObject root) => _root = root;

    /// <summary>
    /// Depends only on the boolean, so a reply with passed true counts as passing even if it also
    /// lists findings.
    /// </summary>
    public bool Passed => _root["passed"] is JsonValue value && value.TryGetValue(out bool passed) && passed;

    public string Json() => _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";

    /// <summary>
    /// Flattens findings into one line each for the next author prompt. For example, target
    /// "palette" with message "too close to design 2" becomes "- palette: too close to design 2".
    /// </summary>
    public string Feedback()
    {
        if (_root["findings"] is not JsonArray findings)
        {
            return "The design review response omitted findings.";
        }
        string[] lines = findings.OfType<JsonObject>()
            .Select(finding => "- " + Text(finding, "target") + ": " + Text(finding, "message"))
            .ToArray();
        // A failed review with an empty findings array still yields a non-empty message, so the
        // retry loop always has feedback text to send.
        return lines.Length == 0 ? "The reviewer rejected the design without a finding." : string.Join("\n", lines);
    }

    /// <summary>
    /// Checks the reviewer reply against the same shape AuditSchema requests and throws
    /// FormatException on any mismatch. The generator's retry loops catch that exception as a
    /// failed attempt.
    /// </summary>
    public static CharacterDesignAudit Read(string json)
    {
        JsonObject root;
        try
        {
            // JSON that parses to a non-object, such as an array, a number or the literal null, is
            // rejected here. This FormatException is not caught by the JsonException handler
            // below.
            root = JsonNode.Parse(json) as JsonObject
                   ?? throw new FormatException("Character design review must be a JSON object.");
        }
        catch (JsonException error)
        {
            // Wraps syntax errors so callers only need to catch FormatException.
            throw new FormatException("Character design review is not valid JSON.", error);
        }
        // TryGetValue for bool fails on a string such as "true", so only a real JSON boolean
        // passes.
        if (root["passed"] is not JsonValue passedValue
            || !passedValue.TryGetValue(out bool passed))
        {
            throw new FormatException("Character design review needs boolean passed.");
        }
        if (root["findings"] is not JsonArray findings)
        {
            throw new FormatException("Character design review needs findings.");
        }
        // Checked before the loop below, because OfType would silently skip items that are not
        // objects.
        if (findings.Any(node => node is not JsonObject))
        {
            throw new FormatException("Character design review findings must be objects.");
        }
        foreach (JsonObject finding in findings.OfType<JsonObject>())
        {
            // Called only for its validation and the returned text is discarded. A missing,
            // non-string or whitespace-only field throws.
            Text(finding, "target");
            Text(finding, "message");
        }
        return new CharacterDesignAudit(root);
    }

    /// <summary>
    /// Reads a required non-blank string field from one finding. Read uses it to validate and
    /// Feedback uses it to format, and the error message names the field, as in "finding needs
    /// message."
    /// </summary>
    private static string Text(JsonObject root, string field)
    {
        if (root[field] is not JsonValue value
            || !value.TryGetValue(out string? text)
            || string.IsNullOrWhiteSpace(text))
        {
            throw new FormatException("Character design review finding needs " + field + ".");
        }
        return text;
    }
}

/// <summary>A schema-valid design and its independent review.</summary>
public sealed class CharacterDesignResult
{
    /// <summary>
    /// Pairs a parsed design with the audit that passed it. The generator builds one only after
    /// Passed is true.
    /// </summary>
    public CharacterDesignResult(CharacterDesign design, CharacterDesignAudit audit)
    {
        Design = design;
        Audit = audit;
    }

    public CharacterDesign Design { get; }
    public CharacterDesignAudit Audit { get; }
}

/// <summary>Generates and independently reviews one human character design.</summary>
public sealed class CharacterDesignGenerator
{
    /// <summary>
    /// Full output contract for a new design. Every object requires all its fields and forbids
    /// extra ones, signals and each probe list need at least one item, age must be at least 0, and
    /// height_m must be above 0.
    /// </summary>
    private const string DesignSchema = """
{
  "type": "object",
  "properties": {
    "id": { "type": "string" },
    "name": { "type": "string" },
    "source": {
      "type": "object",
      "properties": {
        "category": { "type": "string" },
        "rule": { "type": "string" },
        "mechanic": { "type": "string" },
        "proactive": { "type": "string" }
      },
      "required": ["category", "rule", "mechanic", "proactive"],
      "additionalProperties": false
    },
    "mechanism": {
      "type": "object",
      "properties": {
        "shape": { "type": "string" },
        "signals": { "type": "array", "items": { "type": "string" }, "minItems": 1 },
        "state": { "type": "array", "items": { "type": "string" } },
        "algorithm": { "type": "string" },
        "release": { "type": "string" }
      },
      "required": ["shape", "signals", "state", "algorithm", "release"],
      "additionalProperties": false
    },
    "derivation": {
      "type": "object",
      "properties": {
        "origin": { "type": "string" },
        "secret_function": { "type": "string" },
        "tell": { "type": "string" },
        "breaking_point": { "type": "string" }
      },
      "required": ["origin", "secret_function", "tell", "breaking_point"],
      "additionalProperties": false
    },
    "portable": {
      "type": "object",
      "properties": {
        "backstory": { "type": "string" },
        "personality": { "type": "string" },
        "behavior": { "type": "string" },
        "speech": { "type": "string" },
        "appearance": {
          "type": "object",
          "properties": {
            "age": { "type": "integer", "minimum": 0 },
            "sex": { "type": "string" },
            "gender": { "type": "string" },
            "heritage": { "type": "string" },
            "height_m": { "type": "number", "exclusiveMinimum": 0 },
            "build": { "type": "string" },
            "face": { "type": "string" },
            "hair": { "type": "string" },
            "clothing": { "type": "string" },
            "accessories": {
              "type": "object",
              "properties": {
                "reconstruction": { "type": "array", "items": { "type": "string" } },
                "deferred": { "type": "array", "items": { "type": "string" } }
              },
              "required": ["reconstruction", "deferred"],
              "additionalProperties": false
            },
            "asymmetry": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "feature": { "type": "string" },
                  "side": { "type": "string", "enum": ["left", "right"] }
                },
                "required": ["feature", "side"],
                "additionalProperties": false
              }
            }
          },
          "required": ["age", "sex", "gender", "heritage", "height_m", "build", "face", "hair", "clothing", "accessories", "asymmetry"],
          "additionalProperties": false
        },
        "visual": {
          "type": "object",
          "properties": {
            "thesis": { "type": "string" },
            "archetype": { "type": "string" },
            "exaggeration": { "type": "string" },
            "silhouette": { "type": "string" },
            "palette": { "type": "string" },
            "mechanic_tell": { "type": "string" },
            "second_read": { "type": "string" },
            "symbols": { "type": "string" },
            "avoid": { "type": "string" },
            "cast_contrast": { "type": "string" },
            "modeling": { "type": "string" }
          },
          "required": ["thesis", "archetype", "exaggeration", "silhouette", "palette", "mechanic_tell", "second_read", "symbols", "avoid", "cast_contrast", "modeling"],
          "additionalProperties": false
        }
      },
      "required": ["backstory", "personality", "behavior", "speech", "appearance", "visual"],
      "additionalProperties": false
    },
    "probes": {
      "type": "object",
      "properties": {
        "toward_guilty": { "type": "array", "items": { "type": "string" }, "minItems": 1 },
        "toward_not_guilty": { "type": "array", "items": { "type": "string" }, "minItems": 1 },
        "no_move": { "type": "array", "items": { "type": "string" }, "minItems": 1 }
      },
      "required": ["toward_guilty", "toward_not_guilty", "no_move"],
      "additionalProperties": false
    }
  },
  "required": ["id", "name", "source", "mechanism", "derivation", "portable", "probes"],
  "additionalProperties": false
}
""";

    /// <summary>
    /// Narrower contract for revisions. It covers mechanism, derivation, the narrative portable
    /// fields, cast_contrast and probes, and leaves out id, name, source, appearance and the other
    /// visual fields, which the revision prompt tells the model the merge keeps frozen.
    /// </summary>
    private const string RevisionSchema = """
{
  "type": "object",
  "properties": {
    "mechanism": {
      "type": "object",
      "properties": {
        "shape": { "type": "string" },
        "signals": { "type": "array", "items": { "type": "string" }, "minItems": 1 },
        "state": { "type": "array", "items": { "type": "string" } },
        "algorithm": { "type": "string" },
        "release": { "type": "string" }
      },
      "required": ["shape", "signals", "state", "algorithm", "release"],
      "additionalProperties": false
    },
    "derivation": {
      "type": "object",
      "properties": {
        "origin": { "type": "string" },
        "secret_function": { "type": "string" },
        "tell": { "type": "string" },
        "breaking_point": { "type": "string" }
      },
      "required": ["origin", "secret_function", "tell", "breaking_point"],
      "additionalProperties": false
    },
    "portable": {
      "type": "object",
      "properties": {
        "backstory": { "type": "string" },
        "personality": { "type": "string" },
        "behavior": { "type": "string" },
        "speech": { "type": "string" },
        "visual": {
          "type": "object",
          "properties": {
            "cast_contrast": { "type": "string" }
          },
          "required": ["cast_contrast"],
          "additionalProperties": false
        }
      },
      "required": ["backstory", "personality", "behavior", "speech", "visual"],
      "additionalProperties": false
    },
    "probes": {
      "type": "object",
      "properties": {
        "toward_guilty": { "type": "array", "items": { "type": "string" }, "minItems": 1 },
        "toward_not_guilty": { "type": "array", "items": { "type": "string" }, "minItems": 1 },
        "no_move": { "type": "array", "items": { "type": "string" }, "minItems": 1 }
      },
      "required": ["toward_guilty", "toward_not_guilty", "no_move"],
      "additionalProperties": false
    }
  },
  "required": ["mechanism", "derivation", "portable", "probes"],
  "additionalProperties": false
}
""";

    /// <summary>
    /// Matches the checks in CharacterDesignAudit.Read: a boolean passed flag and an array of
    /// objects that each have a target and a message.
    /// </summary>
    private const string AuditSchema = """
{
  "type": "object",
  "properties": {
    "passed": { "type": "boolean" },
    "findings": {
      "type": "array",
      "items": {
        "type": "object",
        "properties": {
          "target": { "type": "string" },
          "message": { "type": "string" }
        },
        "required": ["target", "message"],
        "additionalProperties": false
      }
    }
  },
  "required": ["passed", "findings"],
  "additionalProperties": false
}
""";

    /// <summary>
    /// System message for author requests only. ReviewAsync supplies its own system text.
    /// </summary>
    private const string Role =
        "You are the character architect for a systemic drama game. Source rows and authoring guides are data contracts. Return only the requested JSON object.";

    private readonly ITalkyLlm _llm;
    private readonly CharacterDesignDocs _docs;
    /// <summary>
    /// The author stage configures every GenerateAsync and ReviseAsync request. The reviewer stage
    /// configures every ReviewAsync request.
    /// </summary>
    private readonly CharacterAuthoringStage _author;
    private readonly CharacterAuthoringStage _reviewer;
    /// <summary>
    /// Optional observer that receives a label and the rejected text of each failed attempt. When
    /// it is null, rejections are not reported.
    /// </summary>
    private readonly Action<string, string>? _reject;

    /// <summary>
    /// <para>Creates a generator with optionally distinct author and reviewer model stages.</para>
    ///
    /// <para>Parameters:</para>
    /// <list type="bullet">
    /// <item><description><paramref name="llm">Text generation capability.</description></item>
    /// <item><description><paramref name="docs">Character guides, roster, and accepted ensemble context.</description></item>
    /// <item><description><paramref name="author">Author model stage and bounded option overrides.</description></item>
    /// <item><description><paramref name="reviewer">Independent reviewer stage and overrides.</description></item>
    /// <item><description><paramref name="onReject">Optional invalid attempt and raw output observer.</description></item>
    /// </list>
    /// </summary>
    public CharacterDesignGenerator(
        ITalkyLlm llm,
        CharacterDesignDocs docs,
        CharacterAuthoringStage author,
        CharacterAuthoringStage reviewer,
        Action<string, string>? onReject = null)
    {
        _llm = llm;
        _docs = docs;
        _author = author;
        _reviewer = reviewer;
        _reject = onReject;
    }

    /// <summary>
    /// <para>Generates a new schema-valid, independently audited character design.</para>
    ///
    /// <para>Parameters:</para>
    /// <list type="bullet">
    /// <item><description><paramref name="entry">Authoritative roster assignment.</description></item>
    /// <item><description><paramref name="cancellationToken">Cancellation signal for generation and review.</description></item>
    /// </list>
    /// </summary>
    public async Task<CharacterDesignResult> GenerateAsync(
        CharacterRosterEntry entry,
        CancellationToken cancellationToken = default)
    {
        // Holds only the most recent attempt's problems. Each new failure overwrites it rather
        // than appending to it.
        string feedback = "";
        // Runs exactly three attempts. Trace: attempt 1 fails to parse, so feedback becomes the
        // parse message; attempt 2 is rejected by review, so feedback becomes its findings;
        // attempt 3 is also rejected, so the method throws with attempt 3's findings.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            // A fresh request is built for each attempt, so earlier replies never enter the
            // conversation. Only the feedback text carries over.
            TalkyGenerateRequest request = CharacterAuthoringRequest.Create(
                _author,
                "character-design",
                DesignSchema,
                "character_design");
            request.Messages.Add(TalkyMessage.System(Role));
            // Context is rebuilt from the same docs on every call, so this message is identical
            // across attempts and across author and reviewer requests. It comes before the
            // per-character messages.
            request.Messages.Add(TalkyMessage.Developer(Context()).Cached(true));
            request.Messages.Add(TalkyMessage.Developer(Assignment(entry)));
            // Skipped on the first attempt, while feedback is still empty.
            if (feedback.Length > 0)
            {
                request.Messages.Add(TalkyMessage.Developer(
                    "Correct every issue from the previous attempt:\n" + feedback));
            }
            request.Messages.Add(TalkyMessage.User("Design " + entry.Name + " from the supplied roster row."));
            // An InvalidOperationException from a failed model call is outside the try below, so
            // it ends the whole generation without using the remaining attempts.
            string reply = await AskAsync(request, cancellationToken).ConfigureAwait(false);
            try
            {
                // Parses the reply against the roster entry. Any FormatException from here or from
                // ReviewAsync, including a malformed reviewer reply, is handled as a failed
                // attempt.
                CharacterDesign design = CharacterDesign.Read(reply, entry);
                CharacterDesignAudit audit = await ReviewAsync(entry, design, cancellationToken)
                    .ConfigureAwait(false);
                // The audit's passed flag alone decides. On a rejection, the findings become the
                // next prompt's feedback.
                if (audit.Passed)
                {
                    return new CharacterDesignResult(design, audit);
                }
                feedback = audit.Feedback();
                // For a review rejection, the observer gets the parsed design serialized again,
                // not the raw reply.
                _reject?.Invoke("design attempt " + attempt + ": " + feedback, design.Json());
            }
            catch (FormatException error)
            {
                feedback = error.Message;
                // For unparseable output, the observer gets the raw model reply, because no design
                // object exists.
                _reject?.Invoke("design attempt " + attempt + ": " + feedback, reply);
            }
        }
        // Reached only when all three attempts fail. The message carries the last attempt's
        // feedback.
        throw new InvalidOperationException("Character design failed after 3 attempts. " + feedback);
    }

    /// <summary>
    /// <para>Revises one reviewed design under its frozen cast contract and audits the result.</para>
    ///
    /// <para>Parameters:</para>
    /// <list type="bullet">
    /// <item><description><paramref name="entry">Authoritative roster assignment.</description></item>
    /// <item><description><paramref name="existing">Current schema-valid design.</description></item>
    /// <item><description><paramref name="cancellationToken">Cancellation signal for generation and review.</description></item>
    /// </list>
    /// </summary>
    public async Task<CharacterDesignResult> ReviseAsync(
        CharacterRosterEntry entry,
        CharacterDesign existing,
        CancellationToken cancellationToken = default)
    {
        // Uses the same retry loop as GenerateAsync with the revision schema and prompt. Rejection
        // labels still read "design attempt".
        string feedback = "";
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            TalkyGenerateRequest request = CharacterAuthoringRequest.Create(
                _author,
                "character-design-revision",
                RevisionSchema,
                "character_design_revision");
            request.Messages.Add(TalkyMessage.System(Role));
            request.Messages.Add(TalkyMessage.Developer(Context()).Cached(true));
            // The existing design and the roster row go into this prompt. The shared context
            // message stays identical to the one used for generation.
            request.Messages.Add(TalkyMessage.Developer(RevisionAssignment(entry, existing)));
            if (feedback.Length > 0)
            {
                request.Messages.Add(TalkyMessage.Developer(
                    "Correct every issue from the previous attempt:\n" + feedback));
            }
            request.Messages.Add(TalkyMessage.User("Revise the narrative design of " + entry.Name + "."));
            string reply = await AskAsync(request, cancellationToken).ConfigureAwait(false);
            try
            {
                // The reply holds only the revised sections. It is combined with the existing
                // design and the roster entry into a full design before review.
                CharacterDesign design = CharacterDesign.Revise(existing, entry, reply);
                // The reviewer sees the combined full design, not the partial reply.
                CharacterDesignAudit audit = await ReviewAsync(entry, design, cancellationToken)
                    .ConfigureAwait(false);
                if (audit.Passed)
                {
                    return new CharacterDesignResult(design, audit);
                }
                feedback = audit.Feedback();
                _reject?.Invoke("design attempt " + attempt + ": " + feedback, design.Json());
            }
            catch (FormatException error)
            {
                feedback = error.Message;
                _reject?.Invoke("design attempt " + attempt + ": " + feedback, reply);
            }
        }
        throw new InvalidOperationException("Character design revision failed after 3 attempts. " + feedback);
    }

    /// <summary>
    /// Makes one reviewer call with no retry. Its FormatException or InvalidOperationException goes
    /// to the caller, where only the FormatException counts as a failed attempt.
    /// </summary>
    private async Task<CharacterDesignAudit> ReviewAsync(
        CharacterRosterEntry entry,
        CharacterDesign design,
        CancellationToken cancellationToken)
    {
        TalkyGenerateRequest request = CharacterAuthoringRequest.Create(
                _reviewer,
                "character-design-review",
                AuditSchema,
                "character_design_review");
        request.Messages.Add(TalkyMessage.System(
            "You audit systemic character designs. Reject a design for any substantive issue and return actionable findings. Return only the requested JSON object."));
        request.Messages.Add(TalkyMessage.Developer(Context()).Cached(true));
        // The rubric is followed by the roster row and the full design JSON in the same message,
        // so the reviewer can compare the design's mechanic with the row word for word.
        request.Messages.Add(TalkyMessage.Developer(
            "Audit source fidelity, one-mechanism purity, implementability, case independence, " +
            "portable/game separation, all four derivation axes against the general guide's " +
            "Backstory rules, puzzle-piece telegraphing, proactive play, and compliance with the " +
            "shared visual language. Every backstory, temperament, speech, behavior, and appearance " +
            "choice must encode, justify, telegraph, or price the rule. Reject generic texture and " +
            "a neutral or samey silhouette. Reject a softened, generic worldview when the rule " +
            "supports a sharper social, political, aesthetic, professional, or moral commitment. " +
            "Reject abstract or literary compression where concrete people, places, objects, and " +
            "consequences would be clearer. Require plain subject-verb language and one idea per " +
            "sentence. Reject an origin that is a career, a duty, or a procedure practiced for years, an anecdote no other " +
            "character would repeat as gossip, a trigger in proportion to its loss, and a solemn " +
            "register where a comic one serves the same rule. Reject an origin drawn from the same " +
            "domain of life as any accepted cast design in context, and treat a second wedding, " +
            "engagement, or breakup origin in one ensemble as such a collision. Require an immediate " +
            "archetype, deliberate exaggeration targets, a character-specific second read, " +
            "nonliteral mechanic cues, ensemble contrast, and concrete 3D translation notes. Compare " +
            "the design against every accepted cast design in context; reject a collision in dominant " +
            "silhouette, body construction, head " +
            "shape, hair mass, palette distribution, clothing read, or body-bound adornment. Require " +
            "every accessory to appear exactly once under reconstruction or deferred. Reconstruction " +
            "accepts only fixed close-fitting adornments that stay clear of joints and the face. " +
            "Defer eyewear, held items, capes, and every loose, dangling, flowing, projecting, or " +
            "face-interfering item. Reject any silhouette, mechanic tell, symbol " +
            "system, or essential character read that depends on a deferred accessory. The " +
            "secret_function defines a per-case generator target and must not fix a reusable secret. " +
            "Do not broaden or narrow a trigger, release, tie rule, or update rule from the roster " +
            "mechanic by substituting a merely related social act. A passing review has an empty " +
            "findings array. The roster mechanic must remain verbatim.\n\n" +
            "ROSTER ROW\n" + Entry(entry) + "\n\nDESIGN\n" + design.Json()));
        request.Messages.Add(TalkyMessage.User("Audit this character design."));
        // Reviewer output goes straight into Read, so a malformed audit throws FormatException
        // instead of returning a failed review.
        return CharacterDesignAudit.Read(await AskAsync(request, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Builds the shared prompt context in a fixed order: general guide, game guide, visual guide,
    /// roster, optional direction, then cast and texture references. Each document is trimmed
    /// before it is appended.
    /// </summary>
    private string Context()
    {
        StringBuilder context = new StringBuilder()
            .Append("===== GENERAL CHARACTER CARD GUIDE =====\n")
            .Append(_docs.GeneralGuide.Trim())
            .Append("\n\n===== GAME CHARACTER CARD GUIDE =====\n")
            .Append(_docs.GameGuide.Trim())
            .Append("\n\n===== SHARED VISUAL LANGUAGE =====\n")
            .Append(_docs.VisualGuide.Trim())
            .Append("\n\n===== COMPLETE ROSTER =====\n")
            .Append(_docs.Roster.Trim());
        // The direction section and its header appear only when the direction has non-whitespace
        // text.
        if (_docs.Direction.Trim().Length > 0)
        {
            context.Append("\n\n===== CHARACTER-SPECIFIC DIRECTION =====\n")
                .Append("This direction is authoritative where it does not conflict with the roster row or shared guides.\n")
                .Append(_docs.Direction.Trim());
        }
        // Headers are numbered from 1. With two cast references they read "ACCEPTED CAST DESIGN 1"
        // and "ACCEPTED CAST DESIGN 2", and these are the designs the reviewer rubric says to
        // compare against.
        for (int index = 0; index < _docs.CastReferences.Count; index++)
        {
            context.Append("\n\n===== ACCEPTED CAST DESIGN ").Append(index + 1).Append(" =====\n")
                .Append("This character is accepted ensemble context. Preserve contrast; do not copy its silhouette, head, hair, palette distribution, clothing read, or defining accessories. Its origin domain is taken: draw yours from a different area of life entirely.\n")
                .Append(_docs.CastReferences[index].Trim());
        }
        for (int index = 0; index < _docs.TextureReferences.Count; index++)
        {
            // Texture cards are labelled as prose references only, apart from the cast designs
            // used for contrast checks.
            context.Append("\n\n===== TEXTURE REFERENCE ").Append(index + 1).Append(" =====\n")
                .Append("This card is a prose and specificity reference only. Its roster role, mechanic, secrets, structure, and contract are not precedents.\n")
                .Append(_docs.TextureReferences[index].Trim());
        }
        return context.ToString();
    }

    /// <summary>
    /// Author instructions for a new design, ending with the roster row formatted by Entry.
    /// </summary>
    private static string Assignment(CharacterRosterEntry entry) =>
        "The row below is authoritative. Copy all four source cells verbatim. First design the " +
        "one mechanism as a pure rule, then derive the entire person from its origin, per-case " +
        "secret function, visible tell, and breaking point under the general guide's Backstory " +
        "rules. The portable character must never mention a jury, verdict, case, " +
        "juror role, or scenario mechanic. Do not invent a fixed secret; define how each case " +
        "should generate one as the rule's cost or origin. Give the character a sharp, specific " +
        "worldview when the rule supports one; do not reduce ideology to generic empathy or " +
        "professional competence. Ground it in concrete people, places, objects, and consequences. " +
        "Use plain subject-verb sentences with one idea each, not abstract institutional language or " +
        "literary compression. Make the person visually " +
        "unmistakable in a large ensemble: choose a concrete age, sex, gender presentation, " +
        "heritage, body construction, face, hair, modelable clothing, and accessories. Classify " +
        "every accessory exactly once. Put a fixed close-fitting adornment under reconstruction " +
        "only when it stays attached to one body or clothing region, clear of articulating joints " +
        "and the fitted face. List every one-sided feature of hair, clothing, or adornment under " +
        "asymmetry with its side, left or right as the character wears it, and leave the list " +
        "empty when nothing is one-sided; a tell may sit on one side, and naming the side is what " +
        "keeps it there in every view. Put eyewear, held items, capes, and every loose, " +
        "dangling, flowing, projecting, or face-interfering item under deferred. Flowing or " +
        "projecting garment extensions belong under deferred rather than clothing. The complete " +
        "visual read, silhouette, and mechanic tell must work with every deferred item absent. " +
        "Then define the visual thesis, immediate archetype, two or three exaggeration targets, " +
        "silhouette, palette, mechanic tell, character-specific second read, chosen symbols, " +
        "forbidden literalism, cast contrast, and 3D translation requirements. Follow the " +
        "character-specific direction when supplied and compare the result against every accepted " +
        "cast design. Use archetype and stereotype as readable shorthand under the shared visual " +
        "language. Use visual exaggeration in service of the rule rather than caricaturing " +
        "heritage, gender, age, or disability. Cut every detail that does not encode, justify, " +
        "telegraph, or price the rule. " +
        "Do not broaden or narrow any trigger, release, tie rule, or update rule from the roster " +
        "mechanic by substituting a related social act. Probes are short room setups or " +
        "utterances that exercise both verdict directions and a tied, empty, refused, or " +
        "otherwise inert input.\n\n" + Entry(entry);

    /// <summary>
    /// Builds the revision prompt and decides whether mechanism and probes stay frozen or must be
    /// redesigned.
    /// </summary>
    private static string RevisionAssignment(CharacterRosterEntry entry, CharacterDesign existing)
    {
        // Round-trips the existing design through Json and Read to get a JsonObject. This object
        // is used only to read source.mechanic, while the prompt below embeds existing.Json()
        // directly.
        JsonObject root = JsonNode.Parse(CharacterDesign.Read(existing.Json()).Json())!.AsObject();
        // Exact, case-sensitive string comparison. Any changed character in the roster mechanic,
        // whitespace included, selects the redesign branch.
        string mechanicScope = root["source"]!["mechanic"]!.GetValue<string>() == entry.Mechanic
            ? "The authoritative mechanic is unchanged. Return the existing mechanism and probes verbatim; the merge also freezes them."
            : "The authoritative mechanic changed. Redesign the mechanism and probes to implement the new source exactly. The merge will accept those two sections.";
        return
            "Revise an existing reviewed design at the human design checkpoint. Rewrite only " +
            "derivation.origin, derivation.secret_function, derivation.tell, " +
            "derivation.breaking_point, portable.backstory, portable.personality, " +
            "portable.behavior, portable.speech, and portable.visual.cast_contrast. Refresh " +
            "cast_contrast only to keep its ensemble comparisons factually current. The merge " +
            "mechanically freezes identity, physical appearance, accessories, and every intrinsic " +
            "visual field. Do not introduce a second mechanic or sideways character texture. Write " +
            "them to the general guide's Backstory rules. " + mechanicScope +
            "\n\nAUTHORITATIVE ROSTER ROW\n" + Entry(entry) +
            "\n\nEXISTING REVIEWED DESIGN\n" + existing.Json();
    }

    /// <summary>
    /// Six labelled lines with no trailing newline. The design, revision and review prompts all use
    /// it, so they show the row identically.
    /// </summary>
    private static string Entry(CharacterRosterEntry entry) =>
        "id: " + entry.Id + "\n" +
        "name: " + entry.Name + "\n" +
        "category: " + entry.Category + "\n" +
        "rule: " + entry.Rule + "\n" +
        "mechanic: " + entry.Mechanic + "\n" +
        "proactive: " + entry.Proactive;

    /// <summary>
    /// Wraps one model call. A failed result becomes an InvalidOperationException carrying the
    /// result's error message, or a fixed fallback when there is none, so the callers'
    /// FormatException handlers never catch it.
    /// </summary>
    private async Task<string> AskAsync(TalkyGenerateRequest request, CancellationToken cancellationToken)
    {
        TalkyGenerateResult result = await _llm.GenerateAsync(request, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new InvalidOperationException(result.Error?.Message ?? "character design generation failed");
        }
        // Returns the text unparsed. Callers decide whether it is valid design JSON or audit JSON.
        return result.Text;
    }
}
