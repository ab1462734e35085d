/*
 * Converts a player observation into JSON for the desktop. It serializes the observation, then
 * overwrites the revision, viewport and window fields, and maps each control's and character's
 * bounds from viewport space onto the desktop surface, adding a center point. Revision folds the
 * revision text and the surface fields, except Pid, through the Fnv helpers, starting from the
 * 64-bit FNV offset basis, and renders the result as 16 hex digits.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameRunner.Render;

internal readonly record struct DesktopSurface(int Pid, string Title, bool Focused, string State, double DisplayScale, int X, int Y, int Width, int Height);

internal static class DesktopPlayerProjection {
    public static string Revision(string revision, DesktopSurface surface) => unchecked((ulong)Fnv.Add(Fnv.Add(Fnv.Add(Fnv.Add(Fnv.Num(Fnv.Text(Fnv.Add(Fnv.Text(Fnv.Text(unchecked((long)0xcbf29ce484222325), revision), surface.Title), surface.Focused ? 1 : 0), surface.State), surface.DisplayScale), surface.X), surface.Y), surface.Width), surface.Height)).ToString("x16", global::System.Globalization.CultureInfo.InvariantCulture);

    public static string Encode(PlayerObservation view, DesktopSurface surface, string revision) {
        var root = JsonSerializer.SerializeToNode(view, DesktopPlayerJsonContext.Default.PlayerObservation)!.AsObject();
        root["revision"] = revision;
        root["viewport"] = Bounds("desktop-screen", surface.X, surface.Y, surface.Width, surface.Height);
        root["window"] = new JsonObject { ["pid"] = surface.Pid, ["title"] = surface.Title, ["focused"] = surface.Focused, ["state"] = surface.State, ["displayScale"] = Round(surface.DisplayScale) };
        // Controls and characters are matched to their JSON entries by position, so both sequences
        // must keep the same order.
        Targets(root, "controls", view.Controls.Select(x => x.Bounds), view.Viewport, surface);
        Targets(root, "characters", view.Characters.Select(x => x.Bounds), view.Viewport, surface);
        return root.ToJsonString();
    }

    private static void Targets(JsonObject root, string name, IEnumerable<PlayerBounds> source, PlayerViewport viewport, DesktopSurface surface) {
        if (root[name] is not JsonArray items) return;
        using var bounds = source.GetEnumerator();
        foreach (var item in items) {
            // Pairing stops at the shorter sequence or at the first non-object entry, and any
            // later entries keep their viewport-space bounds.
            if (!bounds.MoveNext() || item is not JsonObject target) break;
            var value = Target(bounds.Current, viewport, surface);
            target["bounds"] = value;
            // The center is computed from the already rounded bounds and then rounded again.
            target["point"] = new JsonObject { ["x"] = Round(value["x"]!.GetValue<double>() + value["width"]!.GetValue<double>() / 2d), ["y"] = Round(value["y"]!.GetValue<double>() + value["height"]!.GetValue<double>() / 2d) };
        }
    }

    private static JsonObject Target(PlayerBounds b, PlayerViewport viewport, DesktopSurface surface) {
        // Max(1, …) avoids dividing by zero. With viewport width 800, surface width 1600 and X
        // 100, a control at x 10 maps to 100 + 10 × 2 = 120.
        var scaleX = surface.Width / (double)Math.Max(1, viewport.Width);
        var scaleY = surface.Height / (double)Math.Max(1, viewport.Height);
        return Bounds(null, surface.X + b.X * scaleX, surface.Y + b.Y * scaleY, b.Width * scaleX, b.Height * scaleY);
    }

    private static JsonObject Bounds(string? space, double x, double y, double width, double height) {
        var result = new JsonObject { ["x"] = Round(x), ["y"] = Round(y), ["width"] = Round(width), ["height"] = Round(height) };
        if (space is not null) result["space"] = space;
        return result;
    }

    /// <summary>
    /// Midpoints round away from zero, so 0.125 becomes 0.13.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
