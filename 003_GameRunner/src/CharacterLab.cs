/*
 * Builds plain-text game scripts that show rigged character models in a bare room: Play writes one
 * character with an optional chair, a fixed camera and an opening expression, and Review writes
 * one room where a chooser control brings each asset in and out. Both read the binary glTF's JSON
 * chunk through Probe and Inspect into a Body listing faces, idles, postures and gestures.
 * AddActions then turns those lists into action blocks, and Controls picks which of them get
 * on-screen buttons. Lines are written in a set order: game settings and controls, then entity
 * properties, then actions, then the boot cue that stages entities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GameRunner;

public static class CharacterLab
{
	/// <summary>
	/// Word suffixes, in button order, that Controls matches against verb keys; a word with no
	/// matching key gives no button.
	/// </summary>
	private static readonly string[] Buttons = new[]
		{ "neutral", "happy", "sad", "angry", "surprised", "wave", "nod", "shrug",
			"seated", "floor_sit", "lying", "stand" };
	/// <summary>
	/// Each turn becomes an action through Spin and a control that every body gets, whatever clips
	/// it has.
	/// </summary>
	private static readonly (string Id, string Label, int Step)[] Turns = new[]
		{ ("turn_left", "turn left", -TurnStep), ("turn_right", "turn right", TurnStep) };
	private static readonly string[] ChairParts = new[]
		{ "chair_seat", "chair_back", "chair_fl", "chair_fr", "chair_bl", "chair_br" };

	private const string ChairColor = "#36b878";
	/// <summary>
	/// Degrees per turn press; eight presses bring the yaw back to where it started.
	/// </summary>
	private const int TurnStep = 45;

	/// <summary>
	/// Returns the script for one character whose model is referred to as hero.glb. openFace,
	/// openPose and openClip are applied at boot only when the model has them, so other values are
	/// silently dropped. When interactive is false there are no slash commands, buttons or actions,
	/// and the camera is cut to and, unless closeup, aimed at a focus point. track makes the
	/// character watch the viewer, and chair adds a generated chair whose height follows openPose.
	/// </summary>
	public static string Play(
		string name,
		byte[] glb,
		string? openFace = null,
		string? openClip = null,
		string? openPose = null,
		string? angle = null,
		bool chair = false,
		bool interactive = true,
		bool track = false,
		bool closeup = false)
	{
		// The game id is view_ plus the normalized name. The rig may be null, in which case the
		// sizes below fall back to a height of 1.7.
		var body = Inspect(Id(name), name, "hero.glb", glb);
		var rig = SceneMaker.Geometry.Gltf.Read(glb).Rig;
		var play = new StringBuilder();
		play.Append("Game id view_").Append(body.Id).Append('\n');
		play.Append("Game title ").Append(Quote(name)).Append('\n');
		play.Append("Game author Pellelor\n");
		play.Append("Game version \"1\"\n");
		play.Append("Game description \"One character asset in an empty room.\"\n");
		play.Append("Game start boot\n");
		play.Append("Game ui.hints false\n");
		play.Append("Game ui.slashCommands ")
			.Append(interactive ? "true\n" : "false\n");
		if (!interactive)
		{
			// The audition wants to be watched, not clicked.
			play.Append("Game ui.input false\n");
		}
		play.Append("Game environment.sky.top #7c8898\n");
		play.Append("Game environment.sky.bottom #d8dce0\n");
		play.Append("Game environment.ambient #a0a4aa\n\n");
		if (chair)
		{
			play.Append("Game materials.rig_review_chair.color ")
				.Append(ChairColor).Append("\n\n");
		}
		var actions = new StringBuilder();
		// Actions go into their own builder because they must follow the entity lines; they are
		// appended only when interactive.
		var verbs = AddActions(actions, "hero", body);
		if (interactive)
		{
			// Each control uses the action's label both as its label and as the verb that triggers
			// it.
			foreach (var key in Controls(body, verbs))
			{
				play.Append("Game ui.controls.").Append(key).Append(".label ")
					.Append(Quote(verbs[key])).Append('\n');
				play.Append("Game ui.controls.").Append(key).Append(".verb ")
					.Append(Quote(verbs[key])).Append('\n');
				play.Append("Game ui.controls.").Append(key).Append(".target hero\n");
			}
		}
		play.Append('\n');
		play.Append("hero parent null\n");
		play.Append("hero geometry.model \"hero.glb\"\n");
		play.Append("hero transform.position [0, 0, 0]\n");
		play.Append("hero transform.rotation [0, 0, 0]\n");
		play.Append("hero state.yaw 0\n");
		play.Append("hero name ").Append(Quote(name)).Append('\n');
		play.Append("hero desc ").Append(Quote(body.Desc)).Append("\n\n");
		play.Append("ground parent null\n");
		play.Append("ground transform.position [0, -0.05, 0]\n");
		play.Append("ground box [10, 0.1, 10]\n");
		play.Append("ground collider [10, 0.1, 10]\n\n");
		if (chair)
		{
			AddChair(play, rig, openPose);
		}
		// The focus point sits at 42% of rig height when standing and 32% when seated; for a 1.7
		// rig that is 0.714 or 0.544.
		if (!interactive && !closeup)
		{
			play.Append("focus parent null\n");
			play.Append("focus transform.position [0, ")
				.Append(N((rig?.Height ?? 1.7) * (chair ? 0.32 : 0.42)))
				.Append(", 0]\n\n");
		}
		// Interactive views without closeup pass no height, so the camera stays at the fixed 4.6
		// distance; the other cases scale with rig height.
		var (position, rotation) = Camera(
			angle,
			interactive && !closeup ? null : rig?.Height,
			chair,
			closeup);
		play.Append("viewer transform.position ").Append(position).Append('\n');
		play.Append("viewer transform.rotation ").Append(rotation).Append('\n');
		play.Append("viewer camera [50, 0.05, 60]\n");
		play.Append("viewer controller player\n");
		play.Append('\n');
		if (interactive)
		{
			play.Append(actions);
		}
		play.Append("Cue start boot\n");
		play.Append("Stage add ground\n");
		if (chair)
		{
			foreach (var part in ChairParts)
			{
				play.Append("Stage add ").Append(part).Append('\n');
			}
		}
		if (!interactive && !closeup)
		{
			play.Append("Stage add focus\n");
		}
		play.Append("Stage add hero\n");
		play.Append("Stage add viewer\n");
		// Without input the viewer camera is made the active shot and, outside closeup, kept
		// pointed at focus.
		if (!interactive)
		{
			play.Append("Stage cut viewer\n");
		}
		if (!interactive && !closeup)
		{
			play.Append("viewer watch focus\n");
		}
		if (track)
		{
			play.Append("hero watch viewer\n");
		}
		// Each opening value must appear in the matching Body list, so an emotion the mesh lacks,
		// or a clip classed as a posture rather than a gesture, is not applied here.
		if (openFace != null && body.Faces.Contains(openFace))
		{
			play.Append("hero emotion ").Append(openFace).Append(" 1\n");
		}
		if (openPose != null && body.Postures.Contains(openPose))
		{
			play.Append("hero pose ").Append(openPose).Append('\n');
		}
		if (openClip != null && body.Gestures.Contains(openClip))
		{
			play.Append("hero gesture ").Append(openClip).Append('\n');
		}
		play.Append("Cue end\n");
		return play.ToString();
	}

	/// <summary>
	/// Returns one reviewer script for all assets. Throws ArgumentException on an empty list or
	/// when two ids normalize to the same value, e.g. "Hero A" and "hero-a" both become hero_a.
	/// </summary>
	public static string Review(IReadOnlyList<Asset> assets)
	{
		if (assets.Count == 0)
		{
			throw new ArgumentException("character review needs at least one asset", nameof(assets));
		}
		// Sorted by display name with ordinal comparison, so buttons and actions follow that
		// order, with uppercase names before lowercase.
		var bodies = assets.Select(asset => Inspect(Id(asset.Id), asset.Name, asset.Model, asset.Glb))
			.OrderBy(asset => asset.Name, StringComparer.Ordinal)
			.ToList();
		if (bodies.Select(asset => asset.Id).Distinct(StringComparer.Ordinal).Count() != bodies.Count)
		{
			throw new ArgumentException("character review asset ids must be unique", nameof(assets));
		}
		var play = new StringBuilder();
		play.Append("Game id character_reviewer\n");
		play.Append("Game title \"Character Reviewer\"\n");
		play.Append("Game author Pellelor\n");
		play.Append("Game version \"1\"\n");
		play.Append("Game description \"Review every character asset in one room.\"\n");
		play.Append("Game start boot\n");
		play.Append("Game ui.hints false\n");
		play.Append("Game ui.slashCommands false\n");
		play.Append("Game ui.input false\n");
		play.Append("Game environment.sky.top #7c8898\n");
		play.Append("Game environment.sky.bottom #d8dce0\n");
		play.Append("Game environment.ambient #a0a4aa\n\n");
		// Select buttons show only while state.selected is empty; each button's verb must match
		// the select action written further down.
		var unselected = Selected("");
		foreach (var body in bodies)
		{
			var key = "select_" + body.Id;
			var verb = "review " + body.Name;
			AddControl(play, key, body.Name, verb, "reviewer", unselected);
		}
		var actions = new StringBuilder();
		foreach (var body in bodies)
		{
			// Back and per-body buttons show only while this body is selected. The control key is
			// prefixed with the body id so that bodies sharing an action key such as face_happy
			// get distinct controls.
			var selected = Selected(body.Id);
			AddControl(play, "back_" + body.Id, "back", "back", "reviewer", selected);
			var verbs = AddActions(actions, body.Id, body);
			foreach (var key in Controls(body, verbs))
			{
				AddControl(play, body.Id + "_" + key, verbs[key], verbs[key], body.Id, selected);
			}
		}
		play.Append('\n');
		play.Append("reviewer parent null\n");
		play.Append("reviewer state.selected \"\"\n\n");
		// Bodies are declared but not staged at boot; the select action adds one to the world and
		// back removes it, each at the origin.
		foreach (var body in bodies)
		{
			play.Append(body.Id).Append(" parent null\n");
			play.Append(body.Id).Append(" geometry.model ").Append(Quote(body.Model)).Append('\n');
			play.Append(body.Id).Append(" transform.position [0, 0, 0]\n");
			play.Append(body.Id).Append(" transform.rotation [0, 0, 0]\n");
			play.Append(body.Id).Append(" state.yaw 0\n");
			play.Append(body.Id).Append(" name ").Append(Quote(body.Name)).Append('\n');
			play.Append(body.Id).Append(" desc ").Append(Quote(body.Desc)).Append("\n\n");
		}
		play.Append("ground parent null\n");
		play.Append("ground transform.position [0, -0.05, 0]\n");
		play.Append("ground box [10, 0.1, 10]\n");
		play.Append("ground collider [10, 0.1, 10]\n\n");
		// With no angle and no height this is the front view at 4.6 units.
		var (position, rotation) = Camera(null, null, false, false);
		play.Append("viewer transform.position ").Append(position).Append('\n');
		play.Append("viewer transform.rotation ").Append(rotation).Append('\n');
		play.Append("viewer camera [50, 0.05, 60]\n");
		play.Append("viewer controller player\n\n");
		foreach (var body in bodies)
		{
			var selected = Selected(body.Id);
			var verb = "review " + body.Name;
			play.Append("Action start reviewer select_").Append(body.Id).Append(" prefab\n");
			play.Append("Action label ").Append(Quote(body.Name)).Append('\n');
			play.Append("Action verb ").Append(Quote(verb)).Append('\n');
			play.Append("Action if ").Append(unselected).Append('\n');
			play.Append("World add ").Append(body.Id).Append('\n');
			play.Append("Target state.selected ").Append(Quote(body.Id)).Append('\n');
			play.Append("Action end\n\n");
			play.Append("Action start reviewer back_").Append(body.Id).Append(" prefab\n");
			play.Append("Action label back\n");
			play.Append("Action verb back\n");
			play.Append("Action if ").Append(selected).Append('\n');
			play.Append("World remove ").Append(body.Id).Append('\n');
			play.Append("Target state.selected \"\"\n");
			play.Append("Action end\n\n");
		}
		play.Append(actions);
		play.Append("Cue start boot\n");
		play.Append("Stage add reviewer\n");
		play.Append("Stage add ground\n");
		play.Append("Stage add viewer\n");
		play.Append("Cue end\n");
		return play.ToString();
	}

	/// <summary>
	/// Clips named idle or idle_* become idles, with idle first because it sorts under an empty
	/// key. Postures are the Postures.Ids entries present in the clips, then the idles, then cal_
	/// clips, without repeats; every other clip is a gesture. Faces keep Rigs.Emotions order,
	/// limited to morph targets the mesh has. Example: clips {idle_b, idle, wave, cal_sit} give
	/// idles [idle, idle_b] and gestures [wave]. An empty desc falls back to the name.
	/// </summary>
	private static Body Inspect(string id, string name, string model, byte[] glb)
	{
		var (clips, targets, desc) = Probe(glb);
		var idles = clips.Where(Idle).OrderBy(c => c == "idle" ? "" : c, StringComparer.Ordinal).ToList();
		var supports = clips.Where(c => c.StartsWith("cal_", StringComparison.Ordinal));
		var postures = Postures.Ids.Where(clips.Contains)
			.Concat(idles)
			.Concat(supports)
			.Distinct(StringComparer.Ordinal)
			.ToList();
		return new Body(
			id,
			name,
			model,
			desc.Length > 0 ? desc : name,
			Rigs.Emotions.Where(targets.Contains).ToList(),
			idles,
			postures,
			clips.Where(c => !postures.Contains(c)).ToList());
	}

	/// <summary>
	/// Writes one prefab action per face, gesture, posture and turn under owner, each triggered by
	/// its label with an always-true condition. Returns key to label so Controls and callers can
	/// build buttons for them.
	/// </summary>
	private static Dictionary<string, string> AddActions(
		StringBuilder actions,
		string owner,
		Body body)
	{
		var verbs = new Dictionary<string, string>();
		void Add(string key, string label, string effects)
		{
			verbs[key] = label;
			actions.Append("Action start ").Append(owner).Append(' ').Append(key).Append(" prefab\n");
			actions.Append("Action label ").Append(Quote(label)).Append('\n');
			actions.Append("Action verb ").Append(Quote(label)).Append('\n');
			actions.Append("Action if true\n");
			actions.Append(effects);
			actions.Append("Action end\n\n");
		}
		Add("face_neutral", "neutral", Faces(body.Faces, null));
		foreach (var face in body.Faces)
		{
			Add("face_" + face, face, Faces(body.Faces, face));
		}
		foreach (var clip in body.Gestures)
		{
			// Underscores become spaces in the label, so the clip sit_down is offered as the verb
			// sit down.
			Add("clip_" + clip, clip.Replace('_', ' '), "Target gesture " + clip + "\n");
		}
		foreach (var posture in body.Postures)
		{
			Add("pose_" + posture, posture.Replace('_', ' '), "Target pose " + posture + "\n");
		}
		if (body.Postures.Count > 0)
		{
			// Nothing else says that standing up is something a body can do.
			Add("pose_stand", "stand", "Target pose none\nTarget gesture stop\n");
		}
		foreach (var (key, label, step) in Turns)
		{
			Add(key, label, Spin(step));
		}
		return verbs;
	}

	/// <summary>
	/// Orders buttons as idle poses, then one per Buttons entry, then the two turns, dropping
	/// repeats. A Buttons entry takes the first verb key found that ends in an underscore plus that
	/// word, so happy finds face_happy and wave finds clip_wave.
	/// </summary>
	private static IReadOnlyList<string> Controls(Body body, IReadOnlyDictionary<string, string> verbs)
	{
		var keys = new List<string>();
		keys.AddRange(body.Idles.Select(c => "pose_" + c));
		foreach (var key in Buttons)
		{
			var match = verbs.FirstOrDefault(v => v.Key.EndsWith("_" + key, StringComparison.Ordinal));
			if (match.Key != null)
			{
				keys.Add(match.Key);
			}
		}
		foreach (var (key, _, _) in Turns)
		{
			keys.Add(key);
		}
		return keys.Distinct(StringComparer.Ordinal).ToList();
	}

	private static void AddControl(
		StringBuilder play,
		string key,
		string label,
		string verb,
		string target,
		string cond)
	{
		// The condition is wrapped in double quotes as given; Selected's expression uses only
		// single quotes, so it needs no escaping.
		play.Append("Game ui.controls.").Append(key).Append(".label ").Append(Quote(label)).Append('\n');
		play.Append("Game ui.controls.").Append(key).Append(".verb ").Append(Quote(verb)).Append('\n');
		play.Append("Game ui.controls.").Append(key).Append(".target ").Append(target).Append('\n');
		play.Append("Game ui.controls.").Append(key).Append(".if \"").Append(cond).Append("\"\n");
	}

	/// <summary>
	/// True while the reviewer's selected state equals id; Selected("") means nothing is selected.
	/// </summary>
	private static string Selected(string id)
	{
		return "state('reviewer', 'selected') == '" + id + "'";
	}

	/// <summary>
	/// Lowercases and replaces everything except a-z and 0-9 with underscores, e.g. "Old Man-2"
	/// becomes old_man_2; non-ASCII letters also become underscores.
	/// </summary>
	private static string Id(string value)
	{
		return new string(value.ToLowerInvariant().Select(c =>
			c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '_').ToArray());
	}

	/// <summary>
	/// For a right turn from 315 this writes (315 + 405) % 360 = 0; the next line then applies the
	/// new yaw about the vertical axis.
	/// </summary>
	private static string Spin(int step)
	{
		// Adding 360 keeps the stored yaw positive when turning left.
		return "Target state.yaw = (state(target, 'yaw') + " + (360 + step) + ") % 360\n" +
			"Target rot = [0, state(target, 'yaw'), 0]\n";
	}

	private static bool Idle(string clip)
	{
		return clip == "idle" || clip.StartsWith("idle_", StringComparison.Ordinal);
	}

	/// <summary>
	/// Eye height stays at 0.9 in every case. Distance is 4.6 without a height; otherwise it is
	/// height times 0.5 for closeup, 1.9 with a chair and 1.8 otherwise, so a 1.7 rig standing
	/// gives 3.06. Quarter puts the camera depth/√2 along both x and z, keeping it depth away. Any
	/// other angle, null included, gives the front view on +z turned 180 degrees.
	/// </summary>
	private static (string Position, string Rotation) Camera(
		string? angle,
		double? height,
		bool chair,
		bool closeup)
	{
		var eye = N(0.9);
		var depth = height == null
			? 4.6
			: height.Value * (closeup ? 0.5 : chair ? 1.9 : 1.8);
		var arm = depth / Math.Sqrt(2d);
		return angle switch
		{
			"profile" => ("[" + N(depth) + ", " + eye + ", 0]", "[0, -90, 0]"),
			"quarter" => ("[" + N(arm) + ", " + eye + ", " + N(arm) + "]", "[0, -135, 0]"),
			_ => ("[0, " + eye + ", " + N(depth) + "]", "[0, 180, 0]"),
		};
	}

	/// <summary>
	/// The seat top sits at the support point height for pose when the rig and pose give one, else
	/// at 28% of rig height. With the 1.7 default that is a seat top of 0.476, a seat 0.544 wide
	/// and 0.51 deep, a back 0.68 high, boards 0.0595 thick and legs 0.4165 tall; leg height never
	/// goes below 0.05.
	/// </summary>
	private static void AddChair(StringBuilder play, SceneMaker.Geometry.Rigged? rig, string? pose)
	{
		var height = rig?.Height ?? 1.7;
		var lift = rig != null && pose != null
			? Rigs.SupportPoint(rig, pose)?.Y ?? height * 0.28
			: height * 0.28;
		var top = lift;
		var seatSize = height * 0.32;
		var seatDepth = height * 0.3;
		var backHeight = height * 0.4;
		var thickness = height * 0.035;
		var legHeight = Math.Max(0.05, top - thickness);
		// The seat centre is half a thickness below top so its upper face lands exactly at lift;
		// the back rises from that face along the rear edge on negative z.
		Box(play, "chair_seat", 0, top - thickness / 2, 0, seatSize, thickness, seatDepth);
		Box(play, "chair_back", 0, top + backHeight / 2, -seatDepth / 2 + thickness / 2,
			seatSize, backHeight, thickness);
		// Legs are inset one thickness from each seat edge and are centred at half their height so
		// they stand on y 0.
		var x = seatSize / 2 - thickness;
		var z = seatDepth / 2 - thickness;
		Box(play, "chair_fl", x, legHeight / 2, z, thickness, legHeight, thickness);
		Box(play, "chair_fr", -x, legHeight / 2, z, thickness, legHeight, thickness);
		Box(play, "chair_bl", x, legHeight / 2, -z, thickness, legHeight, thickness);
		Box(play, "chair_br", -x, legHeight / 2, -z, thickness, legHeight, thickness);
	}

	/// <summary>
	/// Writes a box entity centred at x, y, z with the shared chair material; ids must match
	/// ChairParts for Play to stage them.
	/// </summary>
	private static void Box(
		StringBuilder play,
		string id,
		double x,
		double y,
		double z,
		double width,
		double height,
		double depth)
	{
		play.Append(id).Append(" parent null\n");
		play.Append(id).Append(" transform.position [")
			.Append(N(x)).Append(", ").Append(N(y)).Append(", ").Append(N(z)).Append("]\n");
		play.Append(id).Append(" box [")
			.Append(N(width)).Append(", ").Append(N(height)).Append(", ").Append(N(depth)).Append("]\n");
		play.Append(id).Append(" material rig_review_chair\n\n");
	}

	/// <summary>
	/// Invariant culture keeps a dot as the decimal separator under any locale; at most six
	/// decimals and no trailing zeros, so 3.0600 prints as 3.06 and 2.0 as 2.
	/// </summary>
	private static string N(double value)
	{
		return value.ToString("0.######", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Every face gets an explicit weight, so choosing one clears the previous face; a null choice
	/// zeroes all of them.
	/// </summary>
	private static string Faces(IEnumerable<string> faces, string? chosen)
	{
		var play = new StringBuilder();
		foreach (var face in faces)
		{
			play.Append("Target emotion.").Append(face).Append(face == chosen ? " 1\n" : " 0\n");
		}
		return play.ToString();
	}

	private static string Quote(string text)
	{
		return JsonSerializer.Serialize(text);
	}

	/// <summary>
	/// Follows the glTF binary layout: the JSON chunk length is the 32-bit value at byte 12, and
	/// its data starts at byte 20, after the 12-byte header and the chunk's length and type fields.
	/// Collects animation names, morph target names from each mesh's extras.targetNames, and the
	/// desc from node extras, where the last node that has one wins. Null names become empty
	/// strings, which are removed at the end.
	/// </summary>
	private static (HashSet<string> Clips, HashSet<string> Targets, string Desc) Probe(byte[] glb)
	{
		var length = BitConverter.ToInt32(glb, 12);
		using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, 20, length));
		var root = document.RootElement;
		var clips = new HashSet<string>(StringComparer.Ordinal);
		var targets = new HashSet<string>(StringComparer.Ordinal);
		var desc = "";
		if (root.TryGetProperty("animations", out var animations))
		{
			foreach (var clip in animations.EnumerateArray())
			{
				if (clip.TryGetProperty("name", out var name))
				{
					clips.Add(name.GetString() ?? "");
				}
			}
		}
		if (root.TryGetProperty("meshes", out var meshes))
		{
			foreach (var mesh in meshes.EnumerateArray())
			{
				if (mesh.TryGetProperty("extras", out var extras) &&
					extras.TryGetProperty("targetNames", out var names))
				{
					foreach (var name in names.EnumerateArray())
					{
						targets.Add(name.GetString() ?? "");
					}
				}
			}
		}
		if (root.TryGetProperty("nodes", out var nodes))
		{
			foreach (var node in nodes.EnumerateArray())
			{
				if (node.TryGetProperty("extras", out var extras) &&
					extras.TryGetProperty("desc", out var text))
				{
					desc = text.GetString() ?? "";
				}
			}
		}
		clips.Remove("");
		targets.Remove("");
		return (clips, targets, desc);
	}

	/// <summary>
	/// Review input: Id is normalized by Id, Name labels the buttons and sets their order, Model is
	/// the path written to geometry.model, and Glb is read for clips and targets.
	/// </summary>
	public sealed record Asset(string Id, string Name, string Model, byte[] Glb);

	/// <summary>
	/// One model's summary after Inspect; Idles is a subset of Postures, and Gestures holds every
	/// clip not in Postures.
	/// </summary>
	private sealed record Body(
		string Id,
		string Name,
		string Model,
		string Desc,
		IReadOnlyList<string> Faces,
		IReadOnlyList<string> Idles,
		IReadOnlyList<string> Postures,
		IReadOnlyList<string> Gestures);
}
