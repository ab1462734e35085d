/*
 * Picks one profile per channel of each listed member entity's profile contract, and renders the
 * picks as an override layer. Select resolves the member list and the required channel names
 * through 'entity.field' paths, then validates each member's contract in Choices. It draws one
 * profile per channel with a string-seeded Prng, damping a profile's weight by how often earlier
 * members already got it on that channel, so members tend to differ. Layer turns the picks into
 * source text, while Faults runs the same validation without drawing and collects messages instead
 * of throwing. Members are walked in list order and channels and profiles in ordinal order, so the
 * same manifest, pass and seed always give the same picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SceneMaker;
using World;

namespace GameRunner
{
    /// <summary>
    /// Hydrates differentiated authored instances without changing their refs.
    /// </summary>
    public static class ProfileAssignments
    {
        public static PassLayer Layer(GameManifest game, PassDef pass, int layer, long seed)
        {
            StringBuilder source = new StringBuilder().Append("@layer ").Append(layer).Append('\n');
            foreach (ProfileAssignment item in Select(game, pass.Assign, pass.Id, seed))
            {
                // The profile name is JSON-escaped so a quote or backslash inside it cannot end
                // the quoted string early.
                source.Append("\nOverride ").Append(item.Member).Append(' ').Append(item.State).Append(' ').Append('"')
                    .Append(System.Text.Json.JsonEncodedText.Encode(item.Profile)).Append('"').Append('\n');
            }
            return new PassLayer(pass.Id, source.ToString());
        }

        /// <summary>
        /// Throws InvalidOperationException on the first malformed member list, required list or
        /// member contract. Member order comes from the list, so reordering members can change
        /// which profiles later members receive.
        /// </summary>
        public static IReadOnlyList<ProfileAssignment> Select(GameManifest game, AssignDef assign, string pass, long seed)
        {
            IReadOnlyList<string> members = Members(Required(game, assign.Members, pass), assign.Members, pass), required = RequiredProfiles(game, assign, pass);
            List<ProfileAssignment> output = new List<ProfileAssignment>();
            // Counts picks per (channel, profile) across all members; it is shared for the whole
            // pass and is not reset between members.
            Dictionary<(string Channel, string Profile), int> counts = new Dictionary<(string, string), int>();
            foreach (string member in members)
            {
                foreach (Choice choice in Choices(game, member, assign.Profiles, required, pass))
                {
                    List<(string Profile, double Weight)> weights = choice.Profiles.Select(profile =>
                    {
                        counts.TryGetValue((choice.Channel, profile.Profile), out int used);
                        // A profile's weight is divided by one plus its earlier picks on this
                        // channel: weight 2 already taken twice weighs 2/3, so repeats become less
                        // likely but never impossible.
                        return (profile.Profile, profile.Weight / (used + 1));
                    }).ToList();
                    // The seed string holds only pass, seed, member and channel, so each roll is
                    // fixed per member and channel; only the damped weights depend on earlier
                    // members.
                    Prng random = new Prng("pass:" + pass + ":" + seed.ToString(CultureInfo.InvariantCulture) + ":" + member + ":" + choice.Channel, 11);
                    string selected = Choose(weights, random.Next());
                    counts[(choice.Channel, selected)] = counts.TryGetValue((choice.Channel, selected), out int previous) ? previous + 1 : 1;
                    output.Add(new ProfileAssignment(member, choice.Channel, choice.State, selected));
                }
            }
            return output;
        }

        /// <summary>
        /// Validates without drawing. A bad required list ends the check at once, and one try
        /// covers the whole member loop, so the first bad member stops that loop. Every prefab def
        /// id not already checked that has a value at the profiles path is then validated in
        /// ordinal order, each in its own try, giving one message per bad prefab.
        /// </summary>
        public static IReadOnlyList<string> Faults(GameManifest game, AssignDef assign, string pass)
        {
            List<string> faults = new List<string>();
            HashSet<string> members = new HashSet<string>(StringComparer.Ordinal);
            IReadOnlyList<string> required;
            try { required = RequiredProfiles(game, assign, pass); }
            catch (InvalidOperationException exception) { faults.Add(exception.Message); return faults; }
            // A missing members field is not reported here, although Select throws on it through
            // Required.
            SceneValue memberValue = Optional(game, assign.Members);
            if (memberValue != null)
            {
                try
                {
                    foreach (string id in Members(memberValue, assign.Members, pass))
                    {
                        members.Add(id);
                        Choices(game, id, assign.Profiles, required, pass);
                    }
                }
                catch (InvalidOperationException exception) { faults.Add(exception.Message); }
            }
            foreach (string id in game.Prefabs.Defs.Keys.OrderBy(x => x, StringComparer.Ordinal))
            {
                if (members.Contains(id) || game.Field(id, assign.Profiles) == null) continue;
                try { Choices(game, id, assign.Profiles, required, pass); }
                catch (InvalidOperationException exception) { faults.Add(exception.Message); }
            }
            return faults;
        }

        /// <summary>
        /// Validates one entity's contract at path and returns one Choice per channel. Channels
        /// come in ordinal key order, and profiles in ordinal order within each channel.
        /// </summary>
        private static IReadOnlyList<Choice> Choices(GameManifest game, string id, string path, IReadOnlyList<string> required, string pass)
        {
            SceneValue contract = game.Field(id, path);
            if (contract == null || contract.Kind != SceneValueKind.Map || contract.AsMap.Count == 0) throw new InvalidOperationException("pass '" + pass + "': member '" + id + "' needs a nonempty map at " + path);
            // Required names are matched against the contract's top-level keys, which are the
            // channel names.
            string[] missing = required.Where(x => !contract.AsMap.ContainsKey(x)).ToArray();
            if (missing.Length > 0) throw new InvalidOperationException("pass '" + pass + "': member '" + id + "' is missing required " + path + " profiles: " + string.Join(", ", missing));
            List<Choice> output = new List<Choice>();
            HashSet<string> targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, SceneValue> channel in contract.AsMap.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                if (channel.Value.Kind != SceneValueKind.Map) throw Contract(pass, id, channel.Key, "needs a map");
                IReadOnlyDictionary<string, SceneValue> fields = channel.Value.AsMap;
                string unknown = fields.Keys.FirstOrDefault(x => x != "state" && x != "profiles");
                if (unknown != null) throw Contract(pass, id, channel.Key, "has no field '" + unknown + "' (state, profiles)");
                // The state value must be a string that starts with 'state.' and has something
                // after it; a bare 'state.' (length 6) fails.
                if (!fields.TryGetValue("state", out SceneValue state) || state.Kind != SceneValueKind.String || !state.AsString.StartsWith("state.", StringComparison.Ordinal) || state.AsString.Length == 6)
                    throw Contract(pass, id, channel.Key, "needs a state path");
                // Within one member, no two channels may name the same state path, so the layer
                // never holds two overrides of one member's state.
                if (!targets.Add(state.AsString)) throw Contract(pass, id, channel.Key, "repeats target '" + state.AsString + "'");
                if (!fields.TryGetValue("profiles", out SceneValue profiles) || profiles.Kind != SceneValueKind.Map || profiles.AsMap.Count == 0)
                    throw Contract(pass, id, channel.Key, "needs a nonempty profiles map");
                List<(string, double)> weights = new List<(string, double)>();
                foreach (KeyValuePair<string, SceneValue> profile in profiles.AsMap.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    // Zero, negative, NaN and infinite weights are rejected, which keeps the sum
                    // in Choose positive and finite.
                    if (profile.Value.Kind != SceneValueKind.Number || !double.IsFinite(profile.Value.AsNumber) || profile.Value.AsNumber <= 0.0)
                        throw Contract(pass, id, channel.Key, "profile '" + profile.Key + "' needs a positive finite weight");
                    weights.Add((profile.Key, profile.Value.AsNumber));
                }
                // The entity's current value at the state path must already be a string naming one
                // of this channel's profiles.
                SceneValue current = game.Field(id, state.AsString);
                if (current == null || current.Kind != SceneValueKind.String || !profiles.AsMap.ContainsKey(current.AsString))
                    throw Contract(pass, id, channel.Key, "target '" + state.AsString + "' must hold one of its profiles");
                output.Add(new Choice(channel.Key, state.AsString, weights));
            }
            return output;
        }

        private static IReadOnlyList<string> RequiredProfiles(GameManifest game, AssignDef assign, string pass)
        {
            // An empty Required path means no channel is mandatory, and no lookup is done.
            if (assign.Required.Length == 0) return Array.Empty<string>();
            SceneValue value = Required(game, assign.Required, pass);
            if (value.Kind != SceneValueKind.List || value.AsList.Count == 0) throw new InvalidOperationException("pass '" + pass + "': required profiles '" + assign.Required + "' must be a nonempty list");
            // Entries that StringOr("") reads as empty are rejected below, together with
            // duplicates.
            string[] names = value.AsList.Select(x => x.StringOr("")).ToArray();
            if (names.Any(x => x.Length == 0) || names.Distinct(StringComparer.Ordinal).Count() != names.Length)
                throw new InvalidOperationException("pass '" + pass + "': required profiles '" + assign.Required + "' must contain distinct names");
            return names;
        }

        private static SceneValue Required(GameManifest game, string path, string pass) => Optional(game, path) ?? throw new InvalidOperationException("pass '" + pass + "': no field '" + path + "'");
        private static SceneValue Optional(GameManifest game, string path)
        {
            // Splits at the first dot, so 'hero.traits.mood' reads field 'traits.mood' of entity
            // 'hero'. A path with no dot or a leading dot yields null, which Required turns into
            // an error.
            int separator = path.IndexOf('.');
            return separator <= 0 ? null : game.Field(path[..separator], path[(separator + 1)..]);
        }
        private static IReadOnlyList<string> Members(SceneValue members, string path, string pass)
        {
            // Uses the same rules as the required list: nonempty, with no empty or repeated ids
            // under ordinal comparison.
            if (members.Kind != SceneValueKind.List || members.AsList.Count == 0) throw new InvalidOperationException("pass '" + pass + "': members '" + path + "' must be a nonempty list");
            List<string> output = members.AsList.Select(x => x.StringOr("")).ToList();
            if (output.Any(x => x.Length == 0) || output.Distinct(StringComparer.Ordinal).Count() != output.Count) throw new InvalidOperationException("pass '" + pass + "': members '" + path + "' must contain distinct entity ids");
            return output;
        }
        private static string Choose(IReadOnlyList<(string Profile, double Weight)> values, double roll)
        {
            // Walks cumulative weights. With a=0.5, b=1 and a roll of 0.5, remaining starts at
            // 0.75, is 0.25 after a and goes negative after b, so b is picked.
            double remaining = roll * values.Sum(x => x.Weight);
            foreach ((string profile, double weight) in values)
            {
                remaining -= weight;
                if (remaining < 0.0) return profile;
            }
            // Reached when remaining is still non-negative after every weight, for example with a
            // roll of 1; the last profile is then taken.
            return values[^1].Profile;
        }
        private static InvalidOperationException Contract(string pass, string member, string channel, string message) => new InvalidOperationException("pass '" + pass + "': member '" + member + "' profile '" + channel + "' " + message);
        /// <summary>
        /// One channel of a member: the state path it overrides and its ordinally sorted profile
        /// weights before damping.
        /// </summary>
        private readonly record struct Choice(string Channel, string State, IReadOnlyList<(string Profile, double Weight)> Profiles);
    }
}
