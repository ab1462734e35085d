namespace GameRunner
{
    /// <summary>Given a screen ray plus a filter, return the entity that
    /// the ray hits *first*, so long as no solid, opaque entity is in front of it.</summary>
    public static class WorldPicking
    {
        /// <summary>Picks the nearest entity along the ray that satisfies
        /// <paramref name="root"/> or has an ancestor that does, and returns
		/// that nearest satisfying ancestor (or the entity itself), or null.</summary>
		public static World.Entity PickTree(World.World world, Camera.Rig rig, int w, int h, int x, int y, System.Func<World.Entity, bool> root, double range = 12)
        {
            World.Entity Rooted(World.Entity start)
            {
                for (var e = start; e != null; e = e.ParentId != null ? world.Get(e.ParentId) : null)
                    if (root(e)) return e;
                return null;
            }

            // The filter admits an entity when it or any ancestor satisfies root, so hitting a
            // child part still picks its tree.
            var hit = Pick(world, rig, w, h, x, y, e => Rooted(e) != null, range);
            if (hit == null) return null;
            // Walk up again so the caller gets the nearest satisfying ancestor, not the part that
            // was hit.
            return Rooted(hit);
        }

        /// <returns>The nearest accepted entity along the ray, provided it really
        /// is nearer than the first solid, opaque obstacle.</returns>
        public static World.Entity Pick(World.World world, Camera.Rig rig, int w, int h, int x, int y, System.Func<World.Entity, bool> filter, double range = 12)
        {
            var dir = Camera.RayDirection(rig, w, h, x, y);
            World.Entity best = null;
            var bestT = System.Math.Min(range, rig.Far);           // never beyond the range or the far plane
            double d = 0;
            // Strict less-than keeps the first entity found when two hits lie at the same
            // distance.
            foreach (var e in world.Entities)
                if (!e.Hidden && filter(e) && Box(world, e).Hit(rig.Eye, dir, out d) && d >= rig.Near && d < bestT)
                { best = e; bestT = d; }
            if (best == null) return null;
            double blockD = 0;
            // A blocker must be strictly nearer than the winner; one at exactly the same distance
            // does not hide it.
            foreach (var e in world.Entities)
                if (e != best && e.Solid && e.Opaque && Box(world, e).Hit(rig.Eye, dir, out blockD) && blockD >= rig.Near && blockD < bestT)
                    return null;
            return best;
        }

        private static SceneMaker.Bounds3 Box(World.World world, World.Entity e) =>
            SceneMaker.Bounds3.FromCenter(world.WorldPosition(e) + e.ColliderOffset, Extents(e));

        /// <summary>Half-extents of the pick box: the collider's, or 0.25 on
        /// each axis when the entity has no collider. Animate or controlled
		/// entities get at least a figure-sized box.</summary>
		private static SceneMaker.Vec3 Extents(World.Entity e)
        {
            // An inanimate entity without a collider gets a 0.5 cube. An animate one with 0.1
            // half-extents grows to 0.8 by 1.75 by 0.7.
            var w = e.Collidable ? e.HalfExtents.X : 0.25;
            var h = e.Collidable ? e.HalfExtents.Y : 0.25;
            var d = e.Collidable ? e.HalfExtents.Z : 0.25;
            if (e.Animate || e.Controller != World.ControllerKind.None)    // figures get at least a body-sized box
            { w = System.Math.Max(w, 0.4); h = System.Math.Max(h, 0.875); d = System.Math.Max(d, 0.35); }
            return new SceneMaker.Vec3(w, h, d);
        }
    }
}
