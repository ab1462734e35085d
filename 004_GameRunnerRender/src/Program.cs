using System.Globalization;
using TalkyLlm;
using World;

namespace GameRunner.Render;

/// <summary>
/// The player's start: reads the command line and the .env settings, then runs the mode the
/// environment asks for (poster, comic, game test) or plays in a window.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var a = Launch.Parse(args);
        TalkyEnvironment.LoadNearest(Environment.CurrentDirectory, AppContext.BaseDirectory);
        if (!a.Gateway) TalkyEnvironment.UseOffline();
        RenderStyle? style = null;
        if (a.Style is { } name && (style = RenderStyle.Named(name)) is null)
        {
            Console.Error.WriteLine($"unknown style '{name}'");
            return 2;
        }
        // Cartridges for the selector are the folders under the current directory, which also
        // holds the shared default asset folder.
        IReadOnlyList<string> roots = [Environment.CurrentDirectory];
        try
        {
            var boot = a.Scene is { } scene ? FileBundles.Open(scene, roots) : null;
            var poster = Environment.GetEnvironmentVariable(PosterFrame.EnvPath) is { Length: > 0 } p ? p : null;
            var comic = Environment.GetEnvironmentVariable(Comics.EnvPath) is { Length: > 0 } c ? c : null;
            // The still modes read the episode here; the window reads it itself.
            var episode = (poster ?? comic) is not null && a.Watch is { } watch ? EpisodeJsonl.Decode(File.ReadAllText(watch)) : null;
            var cartridge = boot ?? (episode is null ? null
                : CartridgeCatalog.Find(FileBundles.Discover(roots), Launch.CartridgeId(episode.Meta.Scene)));

            if (poster is not null)
            {
                PosterRenderer.Render(cartridge ?? throw new ArgumentException("a poster needs a cartridge"),
                    poster, a.Size ?? PosterFrame.Viewport, a.Seed ?? 0, Live.StartCue ?? "", PosterFrame.At(), style);
                return 0;
            }
            if (comic is not null && episode is not null)
            {
                int.TryParse(Environment.GetEnvironmentVariable(Comics.EnvCols), NumberStyles.Integer, CultureInfo.InvariantCulture, out var cols);
                return ComicRenderer.Render(episode, cartridge ?? throw new ArgumentException("no cartridge for the episode"),
                    comic, Comics.Panel, cols);
            }
            if (Environment.GetEnvironmentVariable(GameTest.EnvSpec) is { Length: > 0 } spec)
                return RunTest(boot ?? throw new ArgumentException("a game test needs a cartridge"), spec);

            using var portal = PortalReturn.Start();
            using var agent = !a.Agent ? null
                : a.AgentFile is { } file ? new DesktopAgentBridge(file) : new DesktopAgentBridge(Console.In, Console.Out);
            var shell = boot is null ? ShellConfig.Default : CartridgeJson.ReadShell(boot.Doc);
            new Live(boot, roots, a.Watch, a.Speed, a.Seed, shell, a.VoiceOver, a.Size, portal, agent, style).Run();
            return 0;
        }
        catch (Exception e) when (e is IOException or FormatException or ArgumentException or InvalidOperationException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>Runs the game test in the spec file on the cartridge and prints its report.</summary>
    private static int RunTest(Bundle bundle, string specPath)
    {
        var game = CartridgeJson.Load(bundle.Doc, bundle.Name, bundle.Assets);
        using var talky = TalkyGameServices.FromEnvironment(GameTalky.Options(game, ShellConfig.Default.Id));
        var report = GameTest.RunAsync(game, talky, GameTestSpec.Parse(File.ReadAllText(specPath)), Console.WriteLine)
            .GetAwaiter().GetResult();
        Console.WriteLine(report);
        return report.Passed ? 0 : 1;
    }
}
