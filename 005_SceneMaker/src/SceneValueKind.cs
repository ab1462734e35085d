/*
 * Declares SceneValueKind, naming six scene value kinds, the first being Null.
 */
using System.Collections.Generic;

namespace SceneMaker
{
    public enum SceneValueKind
    {
        Null,
        String,
        Number,
        Bool,
        List,
        Map
    }
}
