namespace GameRunner;

/// <summary>The typesetter's announcement of a <c>show X</c> / <c>emit X</c> dispatch (design
/// principle 11 — the ledger records CLAIMS; the typesetter stamps the verified cue). Durable
/// facts only (C31.3 / Doctrine Atom 9): the ONE-SHOT edge label and, for the RESIDENT verbs,
/// whether an entrance happens — the PER-CUT grain (<c>over N</c> / <c>timing</c>) lives on the
/// gesture (<c>CueGesture</c>), never here. A <c>list</c> with no <c>.start</c> card prints
/// nothing (the existing silence, now typed). Every member is the machine's own identification,
/// never a screenplay name (Atom 9): the EDGE is the <c>cleave</c>/<c>reading</c>/<c>stanza</c>/
/// <c>beat</c>/<c>closes</c> WORD, the PRESENTATION is the disposition WORD.</summary>
/// <param name="Cue">The blocking cue the collapsed scenecraft answered, verbatim — the open set
/// is the typesetter's expected vocabulary, never a closed ledger enum (generality).</param>
/// <param name="Each">The one-shot verb's EDGE on the per-cut grain: <c>cleave</c> (old leaves,
/// new arrives) or <c>reading</c> (new arrives, old holds). None for a resident verb.</param>
/// <param name="Once">The disposition WORD for a <c>list</c>'s FIRST card — the disposition when the
/// reader begins (resident; later cuts are periods, never recomputed).</param>
public sealed record CueStamp(string Cue, string Each, string Once);
