/*
 * Compiles visual effect definitions, a built-in set read from an embedded JSON resource plus an
 * optional cartridge map, into sampled programs, and samples the world's active effect cues into a
 * frame. Read parses each definition's source into an expression tree with named parameters. Load
 * merges cartridge definitions over the standard ones, inlines "use" calls with Expander into one
 * tree per parameterless effect, and turns that tree into nodes and signals with Builder. Sample
 * visits cues in Id order, resolves each anchor, and lets each program add primitives to one frame
 * under a shared budget. Invalid input raises FormatException with the effect key in the message.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Cel;
using SceneMaker;
using SceneMaker.Parsing;

namespace GameRunner;

public static class VfxLibrary
{
    /// <summary>
    /// Every definition must declare this version or omit the key, since Read defaults to 1.
    /// </summary>
    const int CurrentVersion = 1;
    /// <summary>
    /// MaxDefinitions counts only cartridge entries, MaxSource counts source characters,
    /// MaxExpansionNodes and MaxNodes count nodes per compiled effect in Expander and Builder,
    /// MaxDepth applies to both, and MaxPeak bounds the built root's Peak.
    /// </summary>
    const int MaxDefinitions = 64, MaxParameters = 16, MaxSource = 4096, MaxExpansionNodes = 4096, MaxNodes = 128, MaxDepth = 24, MaxPeak = 512;
    /// <summary>
    /// Sample stops visiting cues once the shared budget reaches this value.
    /// </summary>
    public const int MaxPrimitives = 2048;

    /// <summary>
    /// Parsed on first use and then shared; Load copies it, so cartridge entries never change this
    /// map.
    /// </summary>
    static readonly Lazy<Dictionary<string, VfxDef>> Standard = new(ReadStandard);
    /// <summary>
    /// Lists every standard effect in ordinal key order as its name followed by its parameters, so
    /// a parameterless one shows as "name()".
    /// </summary>
    public static IEnumerable<string> StandardSignatures() =>
        Standard.Value.OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.Key + "(" + string.Join(", ", x.Value.Parameters) + ")");

    static Dictionary<string, VfxDef> ReadStandard()
    {
        // GetManifestResourceStream returns null when no resource has this name, which is turned
        // into an exception.
        using var stream = typeof(VfxLibrary).Assembly.GetManifestResourceStream("effects.json")
            ?? throw new InvalidOperationException("missing effects.json resource");
        using var reader = new StreamReader(stream);
        // The resource root must be a JSON object whose keys are effect names.
        var map = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new FormatException("effects.json must be a map");
        var defs = new Dictionary<string, VfxDef>(StringComparer.Ordinal);
        Read(map, defs);
        return defs;
    }

    /// <summary>
    /// A null node yields only the standard effects. Only parameterless definitions become
    /// programs; parameterized ones are reachable solely through "use" calls inside other effects.
    /// </summary>
    public static IReadOnlyDictionary<string, VfxProgram> Load(JsonNode? node)
    {
        if (node is not null and not JsonObject) throw new FormatException("effects must be a map");
        var map = node as JsonObject;
        if (map is not null && map.Count > MaxDefinitions) throw new FormatException("cartridge has too many visual effects");
        // Read assigns defs[key], so a cartridge entry with a standard name replaces that standard
        // definition.
        var defs = new Dictionary<string, VfxDef>(Standard.Value, StringComparer.Ordinal);
        if (map is not null)
        {
            JsonAudit.Current?.Handled(map);
            Read(map, defs);
        }
        var programs = new Dictionary<string, VfxProgram>(StringComparer.Ordinal);
        // Shared by every expansion below, it collects each name reached through "use" for the
        // unused-parameter check.
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Standard parameterless effects are rebuilt here too. The catch adds the effect key once,
        // so inner messages such as "use has no effect named 'x'" become "effects.key: use has no
        // effect named 'x'".
        foreach (var pair in defs) if (pair.Value.Parameters.Count == 0) try
        {
            // A fresh Expander resets its node count for each effect; the stack starts with the
            // effect's own key, so a definition that uses itself is reported as a cycle.
            var expanded = new Expander(defs, used).Expand(pair.Value.Root, new HashSet<string>(StringComparer.Ordinal) { pair.Key });
            var root = new Builder().Build(expanded);
            if (root.Peak > MaxPeak) throw new FormatException("effect exceeds the active primitive budget");
            programs[pair.Key] = new VfxProgram(root);
        }
        catch (FormatException ex) { throw new FormatException("effects." + pair.Key + ": " + ex.Message); }
        // Only cartridge definitions with parameters must be used somewhere; unused standard ones
        // are allowed. defs holds every map key because Read added each one.
        if (map is not null) foreach (var pair in map)
            if (defs[pair.Key].Parameters.Count > 0 && !used.Contains(pair.Key))
                throw new FormatException("effects." + pair.Key + ": parameterized effect is never used");
        return programs;
    }

    /// <summary>
    /// Validates each entry in order: version, non-empty source, source length, parse, then that
    /// every declared parameter occurs in the tree.
    /// </summary>
    static void Read(JsonObject map, Dictionary<string, VfxDef> defs)
    {
        foreach (var pair in map)
        {
            if (pair.Value is not JsonObject body) throw new FormatException("effects." + pair.Key + " must be a map");
            JsonAudit.Current?.Handled(body);
            // A missing "source" key leaves the empty string and fails the emptiness check below.
            int version = 1; var source = "";
            var parameters = (IReadOnlyList<string>)Array.Empty<string>();
            foreach (var key in body)
            {
                switch (key.Key)
                {
                    case "version":
                        // Any number with an integral value passes, so 1.0 is read as version 1
                        // while 1.5 is rejected.
                        if (key.Value is not JsonValue v || !v.TryGetValue(out double raw) || raw != Math.Truncate(raw))
                            throw new FormatException("effects." + pair.Key + ".version must be an integer");
                        version = (int)raw; break;
                    case "source":
                        if (key.Value is not JsonValue s || !s.TryGetValue(out source!)) throw new FormatException("effects." + pair.Key + ".source must be a string"); break;
                    case "params": parameters = Parameters(key.Value, pair.Key); break;
                    default: JsonAudit.Current?.Unknown("effect", key.Key); break;
                }
            }
            if (version != CurrentVersion) throw new FormatException("effects." + pair.Key + ": unsupported effect version " + version);
            if (string.IsNullOrWhiteSpace(source)) throw new FormatException("effects." + pair.Key + ".source cannot be empty");
            if (source.Length > MaxSource) throw new FormatException("effects." + pair.Key + ".source is too long");
            // Parser.Parse returning null is treated as a syntax failure.
            var root = Parser.Parse(source) ?? throw new FormatException("effects." + pair.Key + ".source is not a valid expression");
            // References walks only variables and operation arguments, so a parameter counts as
            // used only when it appears as a variable somewhere in the call tree.
            foreach (var p in parameters) if (!References(root, p)) throw new FormatException("effects." + pair.Key + ": parameter '" + p + "' is not used");
            defs[pair.Key] = new VfxDef(root, parameters);
        }
    }

    /// <summary>
    /// Each item must be a string that parses to a single variable with exactly that name: "size"
    /// passes, while "size + 1" or " size" fails because the parse is not a lone variable or its
    /// Name differs from the text.
    /// </summary>
    static IReadOnlyList<string> Parameters(JsonNode? node, string id)
    {
        if (node is not JsonArray list) throw new FormatException("effects." + id + ".params must be a list of names");
        if (list.Count > MaxParameters) throw new FormatException("effects." + id + " has too many parameters");
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in list)
        {
            if (item is not JsonValue value || !value.TryGetValue(out string? name) || Parser.Parse(name) is not VariableExpr variable || variable.Name != name)
                throw new FormatException("effects." + id + ".params must contain only names");
            // Bind replaces parameter variables before Builder maps age, time and index to runtime
            // values, so a parameter with one of these names would shadow that signal.
            if (name is "age" or "time" or "index") throw new FormatException("effects." + id + ": '" + name + "' is a runtime signal");
            if (!seen.Add(name)) throw new FormatException("effects." + id + ": duplicate parameter '" + name + "'");
            names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Depth-first search that stops at the first match; literals never match.
    /// </summary>
    static bool References(Expr expr, string name) =>
        expr is VariableExpr variable && variable.Name == name || expr is OperationExpr op && op.Args.Any(x => References(x, name));

    /// <summary>
    /// Smoothstep curve from 0 at a to 1 at b; with a=0, b=2, value=1, t is 0.5 and the result 0.25
    /// × 2 = 0.5. Equal edges give a hard step: 0 below a, otherwise 1.
    /// </summary>
    static double Smooth(double a, double b, double value)
    {
        if (Math.Abs(b - a) < 1e-12) return value < a ? 0 : 1;
        double t = Math.Clamp((value - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Deterministic hash: the same seed and channel always give the same value. z &gt;&gt; 11
    /// keeps the top 53 bits and the multiplier divides by 2 to the 53, so the result lies in [0,
    /// 1).
    /// </summary>
    static double Random(long seed, int channel)
    {
        unchecked
        {
            // The uint cast keeps a negative channel from sign-extending, so -1 enters the mix as
            // 4294967295.
            ulong z = (ulong)(seed ^ ((long)(uint)channel * -7046029254386353131));
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            z ^= z >> 31;
            return (z >> 11) * (1.0 / 9007199254740992.0);
        }
    }

    /// <summary>
    /// Ordinal Id order makes the set of cues dropped at the budget independent of dictionary
    /// order. Age is in seconds at 60 ticks per second: tick 90 with start 30 gives age 1.0. Cues
    /// with an unknown effect, a negative age, an age past Duration, or an unresolved anchor are
    /// skipped.
    /// </summary>
    public static VfxFrame Sample(World.World world, IReadOnlyDictionary<string, VfxProgram> programs, int tick, Func<World.Entity, string, Vec3?>? visual = null)
    {
        var frame = new VfxFrame();
        int budget = 0;
        foreach (var cue in world.VisualEffects.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            if (!programs.TryGetValue(cue.Effect, out var program)) continue;
            double age = (tick - cue.Start) / 60.0;
            if (age < 0 || age > program.Duration) continue;
            if (!Anchor(world, cue.At, tick / 60.0, visual, out var anchor, out double yaw)) continue;
            program.Sample(new VfxEval(age, 0, age, 0, cue.Seed, anchor, yaw, 1), frame, ref budget);
            // The budget is passed by ref through every program, so once it reaches the cap later
            // cues are not sampled.
            if (budget >= MaxPrimitives) break;
        }
        return frame;
    }

    /// <summary>
    /// Rounds the duration up to whole ticks, so 1.01 seconds becomes 61 ticks; an unknown id or an
    /// infinite duration gives 0.
    /// </summary>
    public static int DurationTicks(IReadOnlyDictionary<string, VfxProgram> programs, string id) =>
        programs.TryGetValue(id, out var p) && !double.IsPositiveInfinity(p.Duration) ? (int)Math.Ceiling(p.Duration * 60) : 0;

    /// <summary>
    /// An empty spec anchors at the origin with zero yaw. Otherwise the spec splits at its last dot
    /// into entity and socket, so "a.b.c" means entity "a.b" and socket "c"; with no dot, or a dot
    /// only at index 0, the whole spec is the entity id. A missing or hidden entity returns false
    /// and the cue is skipped.
    /// </summary>
    static bool Anchor(World.World world, string spec, double seconds, Func<World.Entity, string, Vec3?>? visual, out Vec3 position, out double yaw)
    {
        position = Vec3.Zero; yaw = 0;
        if (spec.Length == 0) return true;
        int split = spec.LastIndexOf('.');
        var socket = split > 0 ? spec[(split + 1)..] : "";
        var entity = world.Get(split > 0 ? spec[..split] : spec);
        if (entity is null || entity.Hidden) return false;
        yaw = world.WorldRotationAt(entity, seconds).Y;
        // The visual callback is consulted first for socket positions; when it is absent or
        // returns null, the world's socket position is used instead.
        position = socket.Length > 0 && visual?.Invoke(entity, socket) is { } offset
            ? offset
            : socket.Length > 0 ? world.SocketPosition(entity, socket, seconds: seconds) : world.WorldPositionAt(entity, seconds);
        return true;
    }

    /// <summary>
    /// Inlines "use(name, {params})" calls by substituting arguments into the named definition's
    /// root and expanding the result again; one instance counts nodes for one top-level effect.
    /// </summary>
    sealed class Expander(IReadOnlyDictionary<string, VfxDef> defs, HashSet<string> used)
    {
        int _nodes;
        public Expr Expand(Expr expr, HashSet<string> stack, int depth = 0)
        {
            // Counts every node visited, including copies produced by substitution, so repeated
            // use of a large effect hits the limit.
            if (++_nodes > MaxExpansionNodes) throw new FormatException("effect has too many expression nodes after composition");
            if (depth > MaxDepth) throw new FormatException("effect expression is too deeply nested");
            if (expr is not OperationExpr op) return expr;
            // "use" is matched case-insensitively; any other operation is rebuilt with its
            // arguments expanded one level deeper.
            if (!op.Name.Equals("use", StringComparison.OrdinalIgnoreCase))
                return new OperationExpr(op.Name, op.Args.Select(x => Expand(x, stack, depth + 1)).ToList());
            if (op.Args.Count is < 1 or > 2) throw new FormatException("use takes a name and optional parameter map");
            var name = GraphOptions.RequireText(op.Args[0], "use name");
            if (!defs.TryGetValue(name, out var def)) throw new FormatException("use has no effect named '" + name + "'");
            var options = GraphOptions.From("use", op.Args.Count == 2 ? op.Args[1] : null);
            var values = new Dictionary<string, Expr>(StringComparer.Ordinal);
            // Every declared parameter must be supplied in the options map.
            foreach (var parameter in def.Parameters)
            {
                if (!options.Take(parameter, out var value)) throw new FormatException("use of '" + name + "' needs parameter '" + parameter + "'");
                values[parameter] = value!;
            }
            options.End();
            // The stack holds only names on the current expansion path and is popped below, so one
            // effect used in two sibling branches is not a cycle, while A using B using A is.
            if (!stack.Add(name)) throw new FormatException("effect references form a cycle through '" + name + "'");
            used.Add(name);
            // Depth is not increased for the use call itself. Arguments are substituted first, so
            // any "use" calls inside them expand in the callee's tree.
            var expanded = Expand(Bind(def.Root, values), stack, depth);
            stack.Remove(name);
            return expanded;
        }

        /// <summary>
        /// Replaces each variable whose name is a parameter with its argument expression; other
        /// variables and literals are kept as they are.
        /// </summary>
        static Expr Bind(Expr expr, IReadOnlyDictionary<string, Expr> values)
        {
            if (expr is VariableExpr variable && values.TryGetValue(variable.Name, out var value)) return value;
            return expr is OperationExpr op
                ? new OperationExpr(op.Name, op.Args.Select(x => Bind(x, values)).ToList())
                : expr;
        }
    }

    /// <summary>
    /// Turns an expanded tree into effect nodes: group, emit, at and draw at the top, sprite or
    /// stroke shapes, paint, and numeric signals compiled into closures. _nodes is the node budget
    /// for one effect, and _key gives each emit node a distinct number within that effect.
    /// </summary>
    sealed class Builder
    {
        int _nodes, _key;
        public VfxNode Build(Expr expr, int depth = 0)
        {
            Node(depth);
            if (expr is not OperationExpr op) throw new FormatException("effect nodes must be function calls");
            return op.Name.ToLowerInvariant() switch
            {
                "group" when op.Args.Count > 0 => new GroupNode(op.Args.Select(x => Build(x, depth + 1)).ToList()),
                "group" => throw new FormatException("group needs at least one effect"),
                "emit" => Emit(op, depth),
                "at" => At(op, depth),
                "draw" => Draw(op, depth),
                _ => throw new FormatException("unknown effect function '" + op.Name + "'"),
            };
        }

        VfxNode Emit(OperationExpr op, int depth)
        {
            var args = GraphOptions.Leading(op, 1, out int body, "effect");
            // Count ranges from 1 to 256, and life is at least one tick (1/60 second).
            int count = args.Int("count", 1, 1, 256);
            double over = args.Num("over", 0, 0, 60), life = args.Num("life", 1, 1.0 / 60, 60), delay = args.Num("delay", 0, 0, 60);
            int seed = args.Int("seed", 0, -1000000, 1000000);
            args.End();
            // The emit's body is the argument at index body from Leading; the pre-increment makes
            // the first emit key 1.
            return new EmitNode(count, over, life, delay, seed, ++_key, Build(op.Args[body], depth + 1));
        }

        VfxNode At(OperationExpr op, int depth)
        {
            var args = GraphOptions.Leading(op, 1, out int body, "effect");
            var position = Vector(args, "position", VecSignal.Zero, depth);
            var yaw = Scalar(args, "yaw", Signal.Zero, depth);
            var scale = Scalar(args, "scale", Signal.One, depth);
            args.End();
            return new AtNode(position, yaw, scale, Build(op.Args[body], depth + 1));
        }

        VfxNode Draw(OperationExpr op, int depth)
        {
            // Draw takes exactly a shape and a paint.
            Exact(op, 2);
            return new DrawNode(Shape(op.Args[0], depth + 1), Paint(op.Args[1], depth + 1));
        }

        Shape Shape(Expr expr, int depth)
        {
            Node(depth);
            if (expr is not OperationExpr op) throw new FormatException("draw shape must be a function call");
            var args = GraphOptions.Only(op);
            switch (op.Name.ToLowerInvariant())
            {
                case "sprite":
                    var size = Scalar(args, "size", Signal.Const(0.1), depth);
                    args.End();
                    return new SpriteShape(size);
                case "stroke":
                    var from = Vector(args, "from", VecSignal.Zero, depth);
                    // The default stroke runs from the anchor 0.2 units up the y axis.
                    var to = Vector(args, "to", new VecSignal(Signal.Zero, Signal.Const(0.2), Signal.Zero), depth);
                    var width = Scalar(args, "width", Signal.Const(0.02), depth);
                    args.End();
                    return new StrokeShape(from, to, width);
                default: throw new FormatException("unknown effect shape '" + op.Name + "'");
            }
        }

        Paint Paint(Expr expr, int depth)
        {
            Node(depth);
            if (expr is not OperationExpr op || !op.Name.Equals("paint", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("draw paint must use paint({...})");
            var args = GraphOptions.Only(op);
            var color = ColorDef.FromHex(args.Text("color", "#ffffff"));
            var opacity = Scalar(args, "opacity", Signal.One, depth);
            var blend = args.Text("blend", "alpha").ToLowerInvariant() switch
            {
                "alpha" => VfxBlend.Alpha,
                "add" => VfxBlend.Add,
                var x => throw new FormatException("paint.blend must be alpha or add, got '" + x + "'")
            };
            args.End();
            return new Paint(color, opacity, blend);
        }

        /// <summary>
        /// Literals become constants, the variables age, time and index read the evaluation
        /// context, and operations combine child signals evaluated on each call.
        /// </summary>
        public Signal Scalar(Expr expr, int depth)
        {
            Node(depth);
            if (expr is LiteralExpr { Value.Kind: CelKind.Number } literal) return Signal.Const(VfxNumber.Require(literal.Value.Number, "effect signal"));
            if (expr is VariableExpr variable) return variable.Name.ToLowerInvariant() switch
            {
                "age" => new Signal(x => x.Age),
                "time" => new Signal(x => x.Time),
                "index" => new Signal(x => x.Index),
                _ => throw new FormatException("unknown effect signal '" + variable.Name + "'")
            };
            if (expr is not OperationExpr op) throw new FormatException("effect signals must be numeric");
            switch (op.Name.ToLowerInvariant())
            {
                case "add":
                    Exact(op, 2);
                    var addA = Scalar(op.Args[0], depth + 1); var addB = Scalar(op.Args[1], depth + 1);
                    return new Signal(x => addA.At(x) + addB.At(x));
                case "sub":
                    Exact(op, 2);
                    var subA = Scalar(op.Args[0], depth + 1); var subB = Scalar(op.Args[1], depth + 1);
                    return new Signal(x => subA.At(x) - subB.At(x));
                case "mul":
                    Exact(op, 2);
                    var mulA = Scalar(op.Args[0], depth + 1); var mulB = Scalar(op.Args[1], depth + 1);
                    return new Signal(x => mulA.At(x) * mulB.At(x));
                case "div":
                    Exact(op, 2);
                    var na = Scalar(op.Args[0], depth + 1); var nb = Scalar(op.Args[1], depth + 1);
                    // A divisor smaller than 1e-12 in magnitude yields 0 instead of an infinity or
                    // NaN.
                    return new Signal(x => Math.Abs(nb.At(x)) < 1e-12 ? 0 : na.At(x) / nb.At(x));
                case "mod":
                    Exact(op, 2);
                    var ma = Scalar(op.Args[0], depth + 1); var mb = Scalar(op.Args[1], depth + 1);
                    // C# % keeps the dividend's sign, so mod(-3, 2) gives -1.
                    return new Signal(x => Math.Abs(mb.At(x)) < 1e-12 ? 0 : ma.At(x) % mb.At(x));
                case "negate":
                    Exact(op, 1);
                    var neg = Scalar(op.Args[0], depth + 1); return new Signal(x => -neg.At(x));
                case "abs":
                    Exact(op, 1);
                    var abs = Scalar(op.Args[0], depth + 1); return new Signal(x => Math.Abs(abs.At(x)));
                case "sin":
                    Exact(op, 1);
                    var sin = Scalar(op.Args[0], depth + 1); return new Signal(x => Math.Sin(sin.At(x)));
                case "min":
                    Exact(op, 2);
                    var mina = Scalar(op.Args[0], depth + 1); var minb = Scalar(op.Args[1], depth + 1);
                    return new Signal(x => Math.Min(mina.At(x), minb.At(x)));
                case "max":
                    Exact(op, 2);
                    var maxa = Scalar(op.Args[0], depth + 1); var maxb = Scalar(op.Args[1], depth + 1);
                    return new Signal(x => Math.Max(maxa.At(x), maxb.At(x)));
                case "clamp":
                    Exact(op, 3);
                    var value = Scalar(op.Args[0], depth + 1); var lo = Scalar(op.Args[1], depth + 1); var hi = Scalar(op.Args[2], depth + 1);
                    // The bounds are ordered first so Math.Clamp cannot throw: clamp(5, 3, 1)
                    // clamps to [1, 3] and gives 3.
                    return new Signal(x => Math.Clamp(value.At(x), Math.Min(lo.At(x), hi.At(x)), Math.Max(lo.At(x), hi.At(x))));
                case "mix":
                    Exact(op, 3);
                    var a = Scalar(op.Args[0], depth + 1); var b = Scalar(op.Args[1], depth + 1); var amount = Scalar(op.Args[2], depth + 1);
                    // The amount is clamped to [0, 1], so mix stays between its two inputs.
                    return new Signal(x => Tween.Lerp(a.At(x), b.At(x), Math.Clamp(amount.At(x), 0, 1)));
                case "smoothstep":
                    Exact(op, 3);
                    var edge0 = Scalar(op.Args[0], depth + 1); var edge1 = Scalar(op.Args[1], depth + 1); var input = Scalar(op.Args[2], depth + 1);
                    return new Signal(x => Smooth(edge0.At(x), edge1.At(x), input.At(x)));
                case "random":
                    // Options here are read once at build time; only x.Seed varies per evaluation,
                    // and distinct seed options act as independent channels for the same x.Seed.
                    var options = GraphOptions.Only(op);
                    double min = options.Num("min", 0, -1000000, 1000000), max = options.Num("max", 1, -1000000, 1000000);
                    int seed = options.Int("seed", 0, -1000000, 1000000);
                    options.End();
                    if (max < min) throw new FormatException("random.max must be at least random.min");
                    return new Signal(x => min + (max - min) * Random(x.Seed, seed));
                default: throw new FormatException("unknown effect signal function '" + op.Name + "'");
            }
        }

        /// <summary>
        /// Returns the fallback when the key is absent.
        /// </summary>
        Signal Scalar(GraphOptions args, string key, Signal fallback, int depth) =>
            args.Take(key, out var expr) ? Scalar(expr!, depth + 1) : fallback;
        VecSignal Vector(GraphOptions args, string key, VecSignal fallback, int depth)
        {
            if (!args.Take(key, out var expr)) return fallback;
            // A vector must be written as a three-element list; each element compiles as a scalar.
            if (expr is not OperationExpr { Name: "list", Args.Count: 3 } op) throw new FormatException(key + " must be a three-number list");
            return new VecSignal(Scalar(op.Args[0], depth + 1), Scalar(op.Args[1], depth + 1), Scalar(op.Args[2], depth + 1));
        }
        /// <summary>
        /// Called for every built shape, paint, node and signal, so one budget covers the whole
        /// effect.
        /// </summary>
        void Node(int depth)
        {
            if (++_nodes > MaxNodes) throw new FormatException("effect has too many expression nodes after composition");
            if (depth > MaxDepth) throw new FormatException("effect expression is too deeply nested");
        }
        static void Exact(OperationExpr op, int count)
        {
            if (op.Args.Count != count) throw new FormatException(op.Name + " takes " + count + " argument" + (count == 1 ? "" : "s"));
        }
    }
}
