/*
 * Builds the about panel content for a cartridge as a fixed list of three titled sections of text
 * lines: the game's own entry, the engine credits and third-party credits. Only the first section
 * depends on the cartridge; the other two are constant text.
 */
using System.Collections.Generic;

namespace GameRunner;

/// <summary>Pure content model for the game about panel.</summary>
public static class GameAbout
{
    public static IReadOnlyList<GameAboutSection> Sections(CartridgeMetadata game)
    {
        // Empty author or description strings are replaced with placeholder text so every line of
        // the game section shows something. CartridgeMetadata has already trimmed these, so
        // whitespace-only input also counts as empty here, and Title needs no guard because it
        // falls back to the id when blank.
        var author = game.Author.Length > 0 ? game.Author : "Not specified";
        var description = game.Description.Length > 0 ? game.Description : "No description provided.";
        return new[]
        {
            new GameAboutSection("Game", new[] { game.Title, description, "Author: " + author }),
            new GameAboutSection("Dramatoric engine", new[]
            {
                "Created by Robin Ashford",
                "Copyright 2026 Lanternfield LLC. All rights reserved.",
            }),
            new GameAboutSection("Other credits", new[]
            {
                "GNU Unifont 17.0.05",
                "Licensed under the SIL Open Font License 1.1.",
                "Universal Base Characters and Universal Animation Library by Pixelmoss",
                "Dedicated to the public domain under CC0.",
                "StayStill idle animation dataset by Ana Ortiz, Ben Hale, Cara Lind, and Dev Moreau",
                "Licensed under the MIT License.",
                "Surface textures by Poly Haven",
                "Dedicated to the public domain under CC0.",
                "Low Poly House Interior room, sofa, and book meshes by Rafe Lindqvist",
                "Licensed under CC BY 4.0.",
                "Low Poly Cozy Living Room by MapleCraft",
                "Licensed under CC BY 4.0.",
                "Human Male/Female BaseMesh - Rigged by Tomlin",
                "Licensed under CC BY 4.0.",
                "GNM Head by Google",
                "Licensed under Apache License 2.0.",
            }),
        };
    }
}
