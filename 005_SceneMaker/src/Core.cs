using System;
using System.Collections.Generic;

namespace SceneMaker
{
    /// <summary>Base for every error the scene pipeline raises.</summary>
    public class SceneException : Exception
    {
        /// <summary>
        /// Catching this type catches both load and compile failures, since both derive from it.
        /// </summary>
        public SceneException(string message) : base(message) { }
    }

    /// <summary>Scene-file text could not be read or had a malformed tag.</summary>
    public sealed class SceneLoadException : SceneException
    {
        public SceneLoadException(string message) : base(message) { }
    }

    /// <summary>The document parsed but could not be lowered into a runnable scene.</summary>
    public sealed class SceneCompileException : SceneException
    {
        public SceneCompileException(string message) : base(message) { }
    }

    /// <summary>
    /// A parsed scene file: a root EntityDef plus its materials, environment, unit and metadata.
    /// </summary>
    public sealed class SceneDef
    {
        public SceneDef(
            string name,
            string unit,
            EnvironmentDef environment,
            IReadOnlyDictionary<string, MaterialDef> materials,
            EntityDef root,
            IReadOnlyDictionary<string, SceneValue> metadata)
        {
            // Values are stored as given, with no null checks; a null Root only fails later, when
            // the compiler reads the entity's id.
            Name = name;
            Unit = unit;
            Environment = environment;
            Materials = materials;
            Root = root;
            Metadata = metadata;
        }

        public string Name { get; }
        public string Unit { get; }
        public EnvironmentDef Environment { get; }
        public IReadOnlyDictionary<string, MaterialDef> Materials { get; }
        public EntityDef Root { get; }
        public IReadOnlyDictionary<string, SceneValue> Metadata { get; }
    }

    /// <summary>Sky, ambient light, sun and fog of a scene; each part may be unset.</summary>
    public sealed class EnvironmentDef
    {
        public EnvironmentDef(SkyDef sky, AmbientDef ambient, SunDef sun = null, FogDef fog = null)
        {
            // Every part may be null, and consumers must treat null as "not set".
            Sky = sky;
            Ambient = ambient;
            Sun = sun;
            Fog = fog;
        }

        public SkyDef Sky { get; }
        public AmbientDef Ambient { get; }
        public SunDef Sun { get; }
        public FogDef Fog { get; }

        /// <summary>
        /// Each read builds a new instance with every part unset, so callers never share one
        /// object.
        /// </summary>
        public static EnvironmentDef Default => new EnvironmentDef(null, null, null, null);
    }

    /// <summary>Ambient light as a sky colour and a ground colour.</summary>
    public sealed class AmbientDef
    {
        public AmbientDef(ColorDef sky, ColorDef ground)
        {
            Sky = sky;
            Ground = ground;
        }

        public ColorDef Sky { get; }
        public ColorDef Ground { get; }
    }

    /// <summary>The sun: an optional direction and a colour.</summary>
    public sealed class SunDef
    {
        public SunDef(Vec3? direction, ColorDef color)
        {
            // A null direction means the scene gave none; Color is stored without a check and can
            // also be null.
            Direction = direction;
            Color = color;
        }

        public Vec3? Direction { get; }
        public ColorDef Color { get; }
    }
}
