/*
 * Reads the options of a graph operation, given as a "map" operation whose arguments alternate
 * string keys and value expressions, into a key table, then hands out typed values with range and
 * integer checks. Each read marks its key as used, and End, called after all reads, rejects the
 * first key nobody asked for. The factories differ only in where the map sits among the
 * operation's arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cel;

namespace GameRunner;

/// <summary>Typed reader for the options map of a graph operation.</summary>
internal sealed class GraphOptions
{
	private readonly string _name;
	private readonly Dictionary<string, Expr> _values = new(StringComparer.Ordinal);
	/// <summary>
	/// Filled by Take, so End can tell which keys were never read.
	/// </summary>
	private readonly HashSet<string> _used = new(StringComparer.Ordinal);
	private GraphOptions(string name, Expr? expr)
	{
		_name = name;
		if (expr == null) return;
		// An odd argument count means a key without a value, e.g. three arguments give pairs (0,1)
		// plus a lone key.
		if (expr is not OperationExpr m || m.Name != "map" || m.Args.Count % 2 != 0) throw new FormatException(name + " options must be a map");
		for (var i = 0; i < m.Args.Count; i += 2)
		{
			var key = RequireText(m.Args[i], name + " option name");
			if (!_values.TryAdd(key, m.Args[i + 1])) throw new FormatException(name + " has duplicate option '" + key + "'");
		}
	}
	public static GraphOptions Only(OperationExpr op)
		=> op.Args.Count == 0 ? new(op.Name, null) : op.Args.Count == 1 ? new(op.Name, op.Args[0]) : throw new FormatException(op.Name + " takes one options map");
	public static GraphOptions From(string name, Expr expr) => new(name, expr);
	public static GraphOptions Leading(OperationExpr op, int tail, out int at, string item = "field")
	{
		// With tail 2, two arguments mean no map and at 0; three mean the map is Args[0] and the
		// remaining arguments start at 1.
		if (op.Args.Count == tail) { at = 0; return new(op.Name, null); }
		if (op.Args.Count == tail + 1) { at = 1; return new(op.Name, op.Args[0]); }
		throw new FormatException(op.Name + " takes an optional options map and " + tail + " " + item);
	}
	public bool Take(string key, out Expr expr)
	{
		if (!_values.TryGetValue(key, out expr!)) return false;
		_used.Add(key);
		return true;
	}
	public double Num(string key, double fallback, double min, double max)
	{
		// The fallback is returned as given, without the range check.
		if (!Take(key, out var e)) return fallback;
		var v = RequireNumber(e, _name + "." + key);
		if (v < min || v > max) throw new FormatException(_name + "." + key + " must be between " + Text(min) + " and " + Text(max));
		return v;
	}
	public int Int(string key, int fallback, int min = -1000000, int max = 1000000)
	{
		var v = Num(key, fallback, min, max);
		// Num has already checked the int range, so the cast cannot overflow; 2.5 is rejected here
		// while 2.0 becomes 2.
		if (v != Math.Truncate(v)) throw new FormatException(_name + "." + key + " must be an integer");
		return (int)v;
	}
	public string Text(string key, string fallback) => Take(key, out var e) ? RequireText(e, _name + "." + key) : fallback;
	public void End()
	{
		// Only the first unread key is reported.
		var unknown = _values.Keys.FirstOrDefault(x => !_used.Contains(x));
		if (unknown != null) throw new FormatException("unknown " + _name + " option '" + unknown + "'");
	}
	public static string RequireText(Expr expr, string name)
		=> expr is LiteralExpr { Value.Kind: CelKind.String } l ? l.Value.String! : throw new FormatException(name + " must be a string");
	public static double RequireNumber(Expr expr, string name)
	{
		var v = expr switch
		{
			LiteralExpr { Value.Kind: CelKind.Number } l => l.Value.Number,
			OperationExpr { Name: "negate", Args.Count: 1 } o when o.Args[0] is LiteralExpr { Value.Kind: CelKind.Number } n => -n.Value.Number,
			_ => throw new FormatException(name + " must be a number"),
		};
		if (double.IsNaN(v) || double.IsInfinity(v)) throw new FormatException(name + " must be a finite number");
		return v;
	}
	private static string Text(double value) => value.ToString("G", CultureInfo.InvariantCulture);
}
