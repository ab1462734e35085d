/*
 * Translates the manifest's LLM settings into Talky router options. It fills in the title and
 * cartridge context, then for each brain name, including the empty default brain, configures the
 * dialogue, decision and sense option sets from that brain's config for the matching phase.
 */
using System;
using TalkyLlm;

namespace GameRunner;

/// <summary>Bridges cartridge LLM config into Talky dialogue router options.</summary>
public static class GameTalky
{
    public static TalkyGameOptions Options(GameManifest game, string shellId, string? portalReturnUrl = null, string? publicationId = null)
    {
        var options = new TalkyGameOptions(shellId) { Title = game.Title, PortalReturnUrl = portalReturnUrl };
        options.Context.CartridgeId = game.Cartridge.Id;
        options.Context.CartridgeVersion = game.Cartridge.Version;
        options.Context.PublicationId = publicationId;
        foreach (var brain in game.Llm.BrainNames)
        {
            Configure(options.Dialogue(brain), game.Llm.Brain(brain, NpcPhase.Dialog), "dialog", true);
            Configure(options.Decision(brain), game.Llm.Brain(brain, NpcPhase.Decision), "decision", false);
            Configure(options.Sense(brain), game.Llm.Brain(brain, NpcPhase.Sense), "sense", false);
        }
        return options;
    }

    private static void Configure(TalkyDialogueOptions options, LlmTaskConfig task, string phase, bool refusals)
    {
        options.Surface = task.Surface;
        options.Temperature = task.Temperature;
        options.MaxTokens = task.MaxTokens;
        // Only the dialogue phase is passed true for falling through refusals; each option set is
        // tagged with its phase name under the "phase" metadata key.
        options.FallThroughRefusals = refusals;
        options.Metadata["phase"] = phase;
        // Models are added to whatever the option set already holds rather than replacing it.
        foreach (var model in task.Models)
        {
            options.Models.Add(model);
        }
    }
}
