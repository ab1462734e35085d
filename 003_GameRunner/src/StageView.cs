using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using SceneMaker;
using World;
using CoreEntity = World.Entity;

namespace GameRunner;

public sealed class StageView : IStageView, IDisposable
{
	private readonly IGpu _gpu;
	private readonly StageManifest _game;
	private readonly Func<string, Stream?> _assets;
	private readonly TextureDecoder _decode;
	private readonly GameUi? _ui;
	private readonly IVoiceOver? _voice;
	private long _lightSig;
	private int _canvasPoll;

	private World.World _world;
	private readonly List<MeshV> _meshes = new();
	private readonly List<ActorV> _actors = new();
	private readonly List<SpriteV> _sprites = new();
	private readonly Dissolves<Ghost> _fades = new();
	private readonly StageSync _sync = new();
	private readonly List<World.SpawnRecord> _arrived = new();
	private readonly List<string> _departed = new();
	private readonly CanvasSet _canvases = new();
	private readonly Dictionary<string, IGpuTex> _canvasTex = new(StringComparer.Ordinal);
	private readonly Dictionary<string, List<Bounds3>> _canvasBounds = new(StringComparer.Ordinal);
	private readonly HashSet<string> _dynamicCanvases = new(StringComparer.Ordinal);
	private Dictionary<string, CanvasDef> _canvasDefs = new(StringComparer.Ordinal);
	private IReadOnlyList<RenderLight> _lights = Array.Empty<RenderLight>();
	private readonly Dictionary<string, IGpuTex?> _textures = new(StringComparer.Ordinal);

	public StageView(IGpu gpu, World.World world, StageManifest game, Func<string, Stream?> assets, TextureDecoder decode, GameUi? ui = null, IVoiceOver? voice = null)
	{
		_gpu = gpu;
		_world = world;
		_game = game;
		_assets = assets;
		_decode = decode;
		_ui = ui;
		_voice = voice;
		RefreshLighting();
		Sync();
	}

	public World.World World => _world;

	public void Bind(World.World world)
	{
		_world = world;
		_sync.Invalidate();
		DropUnusedTextures();
		// The stored light signature belongs to the previous world; clearing it means the new
		// world's lights are not compared against it.
		_lightSig = 0;
		RefreshLighting();
		Sync();
	}

	/// <summary>Advance one frame: lighting, stage sync, fades, the posed figures and,
	/// every sixth frame, the canvas uploads.</summary>
	public void Tick(float dt)
	{
		RefreshLighting();
		Sync();
		// A ghost can hold the last reference to a canvas texture, so pruning runs only when Tick
		// removed a ghost.
		var before = _fades.Ghosts.Count;
		_fades.Tick(_world, dt, DropGhost);
		if (_fades.Ghosts.Count != before) PruneCanvases();
		TickRigs(dt);
		PublishActors();
		// The counter starts at 0, so the first Tick uploads canvases, and after that every sixth
		// Tick does.
		if (_canvasPoll++ % 6 == 0) UploadCanvases();
	}

	/// <summary>Advance the posed figures' motion and affect, and upload the palette or
	/// the morphed vertices only when something changed.</summary>
	private void TickRigs(float dt)
	{
		foreach (var actor in _actors)
		{
			var rig = actor.Rig;
			if (rig == null) continue;
			var figure = actor.Figure;
			if (figure is null) continue;
			var e = _world.Get(actor.EntityId);
			if (e is null) continue;
			// A false result means the rig has nothing new to upload this frame.
			if (!Rigs.Tick(rig, _world, e, dt, liveness: true, _game.Render.Blink)) continue;
			if (rig.PaletteDirty)
			{
				_gpu.UpdateFigurePalette(figure, rig.Gpu.Palette);
				rig.PaletteDirty = false;
			}
			if (rig.FaceDirty)
			{
				// Push the morph-adjusted vertices only when a morph changed.
				_gpu.UpdateFigureDyn(figure, rig.Gpu.Dyn, rig.Asset.Mesh.MorphVertices);
				rig.FaceDirty = false;
			}
		}
	}

	/// <summary>The rig of the entity with this id, null while it is not on stage.</summary>
	private Rig? RigOf(string id) => _actors.FirstOrDefault(a => a.EntityId == id)?.Rig;

	private IGpuTex? Texture(string? name)
	{
		if (string.IsNullOrWhiteSpace(name)) return null;
		if (Canvas.MaterialSource(name, _canvasDefs) is { } def) return CanvasTexture(def);
		// A failed load is cached as null, so a missing asset is not asked for again until
		// DropTextures clears the cache.
		return _textures.TryGetValue(name, out var t) ? t : (_textures[name] = LoadTexture(name!));
	}

	private void DropTextures()
	{
		foreach (var t in _textures.Values)
			if (t != null) _gpu.DropTexture(t);
		_textures.Clear();
	}

	/// <summary>Free cached textures that no mesh, sprite, figure or ghost still samples.</summary>
	private void DropUnusedTextures()
	{
		// A figure's parts name their textures, live or fading.
		var figures = _actors.Concat(_fades.Ghosts.Select(g => g.Payload.Actor))
			.SelectMany(a => a?.Rig?.Gpu.Parts ?? []).Select(p => p.Texture).ToHashSet();
		foreach (var (name, t) in _textures.ToList())
		{
			if (t != null && (Sampled(t) || figures.Contains(name))) continue;
			if (t != null) _gpu.DropTexture(t);
			_textures.Remove(name);
		}
	}

	/// <param name="hidePlayer">Leave the player's own entity undrawn, for a camera
	/// looking out from inside it.</param>
	public void Draw(Camera.Rig rig, int w, int h, double seconds, int tick, bool hidePlayer)
	{
		// System.Numerics uses row vectors, so a product such as world * viewProj applies the
		// world transform first and the projection last.
		var viewProj = View(rig) * Projection(rig, (double)w / h);
		_gpu.Lens(rig.Near, rig.Far, rig.FovDeg, (double)w / h);

		var camPlayerId = hidePlayer ? _world.Player?.Id : null;
		foreach (var mesh in _meshes)
		{
			if (Transparent(mesh)) continue;
			DrawMesh(mesh, viewProj);
		}

		// Actors and meshes draw together: a mesh stroked through an actor must depth
		// test against them. Translucent pieces then go back to front.
		var actors = new List<(ActorV actor, CoreEntity? entity, float? ghostAlpha)>();
		foreach (var a in _actors)
			if (a.EntityId != camPlayerId)
				actors.Add((a, _world.Get(a.EntityId), null));
		foreach (var fade in _fades.Ghosts)
			if (fade.Payload.Actor is { } a)
				actors.Add((a, fade.Entity, fade.Alpha));
		foreach (var (a, e, ga) in actors)
		{
			if (Transparent(a, e, ga)) continue;
			DrawActor(a, e, rig, viewProj, seconds, ga);
		}

		static double DistanceSquared(CoreEntity? e, Vec3 eye)
		{
			if (e is null) return 0;
			var d = e.Position - eye;
			return d.X * d.X + d.Y * d.Y + d.Z * d.Z;
		}
		// Farthest first; a mesh with no live entity counts as distance 0, so it draws last.
		foreach (var m in _meshes.Where(Transparent).OrderByDescending(m => DistanceSquared(_world.Get(m.Source.EntityId), rig.Eye)))
		{
			DrawMesh(m, viewProj);
		}
		foreach (var s in _sprites)
		{
			if (s.EntityId == camPlayerId) continue;
			DrawSprite(s, rig, viewProj, null);
		}
		foreach (var fade in _fades.Ghosts)
		{
			foreach (var m in fade.Payload.Meshes)
				DrawMesh(m, viewProj, fade.Alpha, fade.Entity);
			if (fade.Payload.Sprite is { } s)
				DrawSprite(s, rig, viewProj, fade.Alpha, fade.Entity);
		}

		// Translucent actors draw after sprites and ghosts, farthest first, so they blend over
		// what is already drawn.
		foreach (var (a, e, ga) in actors.Where(x => Transparent(x.actor, x.entity, x.ghostAlpha))
			.OrderByDescending(x => DistanceSquared(x.entity, rig.Eye)))
		{
			DrawActor(a, e, rig, viewProj, seconds, ga);
		}
		// The alpha-blended effects draw before the additive ones.
		var vfx = VfxMesh.Build(VfxLibrary.Sample(_world, _game.Vfx, tick, Point), rig);
		_gpu.DrawVfx(vfx.Alpha, viewProj, false);
		_gpu.DrawVfx(vfx.Add, viewProj, true);
	}

	private void Sync()
	{
		// Poll returns false when nothing arrived or departed, and then none of the rebuild below
		// runs.
		if (!_sync.Poll(_world, _arrived, _departed)) return;
		// Departing entities are lifted into ghosts before Drop runs, so the fading exit keeps its
		// GPU meshes; Drop would free them.
		_fades.Depart(_world, ExtractGhost);
		// Canvas definitions are refreshed before Build, because Build and CanvasFor look up
		// _canvasDefs to choose the canvas path.
		_canvasDefs = Canvas.Defs(_world).ToDictionary(d => d.Id, StringComparer.Ordinal);
		foreach (var record in _departed)
			Drop(record);
		foreach (var sp in _arrived)
			Build(global::World.PrefabInstancer.Compile(_world, sp), sp.Id);
		// Pruning runs after Build, so a texture that a newly built mesh or sprite picks up again
		// is kept.
		PruneCanvases();
		PublishActors();
		_voice?.Recast(_world.Entities);
		UploadCanvases();
	}

	private void Drop(string record)
	{
		// GPU meshes are freed before RemoveAll drops the last reference to them.
		foreach (var old in _meshes.Where(m => m.Record == record))
			_gpu.DropMesh(old.Mesh);
		foreach (var old in _actors.Where(a => a.Record == record))
			DropActor(old);
		_meshes.RemoveAll(m => m.Record == record);
		_sprites.RemoveAll(s => s.Record == record);
		_actors.RemoveAll(a => a.Record == record);
	}

	/// <summary>Publish each posed character's scalp, mouth and chest in world space
	/// for the UI.</summary>
	private void PublishActors()
	{
		if (_ui is null) return;
		// The list is rebuilt on every call, so the UI always sees the current set of actors.
		_ui.Actors = _actors.Select(a => UiActor(a.EntityId, a.HalfH)).ToList();
	}

	private UiActor UiActor(string id, double half)
	{
		var entity = _world.Get(id);
		// An entity that is gone, or a rig that is not ready, is published with zero points and
		// the false flag.
		if (entity is null) return new UiActor(id, half, default, default, default, false);
		var rig = RigOf(id);
		if (rig is null || !rig.Ready) return new UiActor(id, half, default, default, default, false);
		var scalp = Rigs.WorldPoint(_world, entity, rig, "scalp") ?? default;
		var mouth = Rigs.WorldPoint(_world, entity, rig, "mouth") ?? default;
		var chest = Rigs.WorldPoint(_world, entity, rig, "chest") ?? default;
		return new UiActor(id, half, scalp, mouth, chest, true);
	}

	private void Build(CompiledSubtree sub, string record)
	{
		foreach (var f in sub.Figures)
		{
			var rig = Rigs.Build(f.Rig, f.Asset, _game.Render.ToonBands);
			var textures = new List<IGpuTex?>(rig.Gpu.Parts.Count);
			foreach (var part in rig.Gpu.Parts)
				textures.Add(Texture(part.Texture));
			var figure = _gpu.NewFigure(rig.Gpu, textures);
			// The figure was just created from rig.Gpu, so the palette and vertices it starts with
			// need no separate upload.
			rig.PaletteDirty = false;
			rig.FaceDirty = false;
			// Actors store half their height, e.g. a rig 1.8 tall gives HalfH 0.9.
			_actors.Add(new ActorV(record, f.EntityId, rig.Height * 0.5f, figure, null, Matrix4x4.Identity, rig));
		}
		foreach (var visual in sub.Meshes)
		{
			var plan = VisualPlan.Build(_world, visual, _canvasDefs.ContainsKey(visual.EntityId), _game.Render);
			var mesh = plan.Mesh;
			if (plan.Canvas)
			{
				if (!_canvasBounds.TryGetValue(mesh.EntityId, out var bounds))
					_canvasBounds[mesh.EntityId] = bounds = new();
				bounds.Add(mesh.WorldBounds);
				if (plan.Moves) _dynamicCanvases.Add(mesh.EntityId);
			}
			if (plan.Figure)
			{
				var height = (float)plan.HalfH;
				var c = plan.Color;
				var verts = Figures.Pillar((float)c.R, (float)c.G, (float)c.B, (float)(plan.HalfW * 0.7), height);
				var gm = _gpu.NewMesh(verts, false, plan.Bands);
				_actors.Add(new ActorV(record, mesh.EntityId, height, null, gm, Matrix4x4.Identity));
			}
			else if (plan.Sprite)
			{
				var canvas = CanvasFor(mesh.EntityId);
				_sprites.Add(new SpriteV(record, mesh.EntityId, (float)plan.HalfW, (float)plan.HalfH,
					plan.Color, mesh.Billboard,
					canvas ?? Texture(mesh.Material.Texture), Canvas: canvas != null));
			}
			else
			{
				var built = VisualPlan.Transforms(_world, mesh, plan.Moves);
				var bakeId = plan.Moves ? mesh.EntityId : null;
				if (plan.Canvas && CanvasFor(mesh.EntityId) is { } def)
				{
					_meshes.Add(new MeshV(record, bakeId, plan.Moves, mesh, 0,
						_gpu.NewMesh(MeshBaker.Canvas(mesh.Mesh, built.Pos), dynamic: true, bands: 0, material: MaterialLook.Canvas),
						1f, def, Canvas: true));
					// A canvas mesh carries only positions and its live texture; it skips the lit
					// solid and textured bakes below.
					continue;
				}
				var tex = Texture(mesh.Material.Texture);
				var look = MaterialLook.From(mesh.Material);
				if (tex is null)
				{
					var verts = MeshBaker.Solid(mesh.Mesh, plan.Color, built.Pos, built.Nrm, _lights, plan.Bands);
					var gm = _gpu.NewMesh(verts, false, plan.Bands, look);
					_meshes.Add(new MeshV(record, bakeId, plan.Moves, mesh, plan.Bands, gm, (float)plan.Color.A));
				}
				else
				{
					var verts = MeshBaker.Textured(mesh.Mesh, plan.Color, built.Pos, built.Nrm,
						MeshTexturing.Scale(mesh.Material), _lights, plan.Bands);
					// Textured meshes are created dynamic, so RefreshLighting can later rewrite
					// their vertices through UpdateMesh.
					var gm = _gpu.NewMesh(verts, dynamic: true, bands: plan.Bands, material: look);
					_meshes.Add(new MeshV(record, bakeId, plan.Moves, mesh, plan.Bands, gm, (float)plan.Color.A, tex));
				}
			}
		}
	}

	private IGpuTex? LoadTexture(string name)
	{
		try
		{
			using var s = _assets(name);
			if (s == null) return null;
			var decoded = _decode(s);
			return decoded == null ? null : _gpu.NewTexture(decoded.Value.Rgba, decoded.Value.W, decoded.Value.H, repeat: true, linear: false);
		}
		catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException) { return null; }
	}

	/// <summary>Lift an entity's geometry off the stage: its meshes and actors leave
	/// the draw lists and are remembered, untouched, for the exit to fade out (204).</summary>
	private Ghost? ExtractGhost(CoreEntity e)
	{
		var meshes = _meshes.Where(m => m.Source.EntityId == e.Id).ToList();
		var sprite = _sprites.FirstOrDefault(s => s.EntityId == e.Id);
		var actor = _actors.FirstOrDefault(a => a.EntityId == e.Id);
		// Null means the entity had nothing on stage, so there is nothing to fade.
		if (meshes.Count == 0 && sprite == null && actor == null) return null;
		_meshes.RemoveAll(m => m.Source.EntityId == e.Id);
		_sprites.RemoveAll(s => s.EntityId == e.Id);
		_actors.RemoveAll(a => a.EntityId == e.Id);
		return new Ghost(meshes, actor, sprite);
	}

	private void DropGhost(Dissolves<Ghost>.Ghost g)
	{
		foreach (var m in g.Payload.Meshes)
			_gpu.DropMesh(m.Mesh);
		if (g.Payload.Actor is { } a)
			DropActor(a);
	}

	private void DropActor(ActorV a)
	{
		if (a.Figure is { } figure) _gpu.DropFigure(figure);
		if (a.Mesh is { } mesh) _gpu.DropMesh(mesh);
	}

	private void RefreshLighting()
	{
		// When the lights changed every mesh re-bakes; otherwise only moving meshes do.
		var rebakeAll = Lighting.Refresh(_world, ref _lightSig, ref _lights);

		foreach (var m in _meshes)
		{
			// Without a light change, only moving meshes are considered; static ones keep their
			// baked vertices.
			if (!rebakeAll && !m.Moves) continue;
			if (m.Moves)
			{
				var e = m.EntityId is { } id ? _world.Get(id) : null;
				if (e is null) continue;
				// A moving mesh re-bakes only when its transform signature changed.
				var sig = Lighting.TransformSignature(_world, e);
				// When every mesh re-bakes, the signature is still stored, so the next frame can
				// skip an unchanged transform.
				if (!rebakeAll && sig == m.BakeSig) continue;
				m.BakeSig = sig;
			}
			var built = VisualPlan.Transforms(_world, m.Source, m.Moves);
			if (m.Canvas)
				_gpu.UpdateMesh(m.Mesh, MeshBaker.Canvas(m.Source.Mesh, built.Pos));
			else if (m.Texture is null)
				_gpu.UpdateMesh(m.Mesh, MeshBaker.Solid(m.Source.Mesh, Materials.Resolve(m.Source.Material), built.Pos, built.Nrm, _lights, m.Bands));
			else
			{
				var verts = MeshBaker.Textured(m.Source.Mesh, Materials.Resolve(m.Source.Material), built.Pos, built.Nrm,
					MeshTexturing.Scale(m.Source.Material), _lights, m.Bands);
				_gpu.UpdateMesh(m.Mesh, verts);
			}
		}
	}

	private IGpuTex? CanvasFor(string? id) => id is not null && _canvasDefs.TryGetValue(id, out var def)
		? CanvasTexture(def) : null;

	private IGpuTex CanvasTexture(CanvasDef def)
	{
		if (_canvasTex.TryGetValue(def.Id, out var t)) return t;
		// A fresh canvas starts as a blank, fully transparent texture.
		t = _gpu.NewTexture(new byte[def.W * def.H * 4], def.W, def.H, def.Repeat, linear: true, dynamic: true);
		_canvasTex[def.Id] = t;
		// Forget anything held from an earlier life of this id, so the next upload repaints it.
		_canvases.Forget(def.Id);
		return t;
	}

	/// <summary>Free the pixel texture of any canvas no longer bound to a mesh.</summary>
	private void PruneCanvases()
	{
		foreach (var id in _canvasTex.Keys.ToList())
			PruneCanvas(id);
	}

	private void PruneCanvas(string id)
	{
		// A canvas that is still defined, or that has no texture, is left alone.
		if (_canvasDefs.ContainsKey(id) || !_canvasTex.TryGetValue(id, out var t)) return;
		// The texture stays while any mesh, sprite or fading ghost still samples it.
		if (Sampled(t)) return;
		_gpu.DropTexture(t);
		_canvasTex.Remove(id);
	}

	private bool Sampled(IGpuTex t) => _meshes.Any(m => m.Texture == t) || _sprites.Any(s => s.Texture == t) || _fades.Ghosts.Any(g =>
		g.Payload.Meshes.Any(m => m.Texture == t) || g.Payload.Sprite?.Texture == t);

	/// <summary>Upload the pixels of every changed canvas, except those drawn by the
	/// stage passes.</summary>
	private void UploadCanvases()
	{
		foreach (var frame in _canvases.Tick(_world))
		{
			// Canvases in _stageCanvases are drawn by the stage passes, so their world texture is
			// not written here.
			if (_stageCanvases.Contains(frame.Def.Id)) continue;
			if (frame.Dirty && _canvasTex.TryGetValue(frame.Def.Id, out var t))
				_gpu.UpdateTexture(t, frame.Raster.Pixels, frame.Def.W, frame.Def.H, frame.Def.Repeat);
		}
	}

	/// <summary>Canvas ids drawn by the stage passes instead of being uploaded to
	/// their world texture.</summary>
	private readonly HashSet<string> _stageCanvases = new(StringComparer.Ordinal);

	public void SetStageCanvases(IEnumerable<string> ids)
	{
		var next = ids.ToHashSet(StringComparer.Ordinal);
		// An unchanged set returns early and skips a needless upload pass.
		if (_stageCanvases.SetEquals(next)) return;
		foreach (var gone in _stageCanvases)
			if (!next.Contains(gone))
				_canvases.Forget(gone);
		_stageCanvases.Clear();
		_stageCanvases.UnionWith(next);
		UploadCanvases();
	}

	public bool TryCanvas(string id, out CanvasDef def) => _canvasDefs.TryGetValue(id, out def!);

	/// <summary>The canvas and its live texture together; the texture is created on
	/// first request.</summary>
	public bool TryCanvas(string id, out CanvasDef def, out IGpuTex? texture)
	{
		if (!TryCanvas(id, out def)) { texture = null; return false; }
		texture = CanvasTexture(def);
		return true;
	}

	/// <summary>Whether a canvas can currently reach the lens: moving canvases always
	/// can, static ones need a bound with a large enough footprint.</summary>
	public bool CanvasVisible(string id, Camera.Rig rig, int w, int h)
	{
		if (_world.Get(id)?.Hidden == true) return false;
		if (_dynamicCanvases.Contains(id)) return true;
		// With no recorded bounds, the canvas is treated as visible.
		if (!_canvasBounds.TryGetValue(id, out var bounds)) return true;
		foreach (var b in bounds)
		{
			// Each box is tested as a bounding sphere through its corners, e.g. a 2×2×2 box gives
			// radius √3 ≈ 1.73.
			var center = (b.Min + b.Max) * 0.5;
			var radius = (b.Max - b.Min).Length * 0.5;
			if (Camera.Footprint(center, radius, rig, w, h) > 0.5) return true;
		}
		return false;
	}

	private void DrawMesh(MeshV m, in Matrix4x4 viewProj, float? ghostAlpha = null,
		CoreEntity? ghost = null)
	{
		CoreEntity? live = ghost;
		// A ghost is drawn from the entity it was given, even when hidden; a live mesh is skipped
		// once its entity is gone or hidden.
		if (live is null && m.EntityId is { } id)
		{
			live = _world.Get(id);
			if (live is null || live.Hidden) return;
		}
		// Static meshes are baked in world space, so only moving meshes need the entity's
		// transform.
		var world = (live != null && m.Moves) ? WorldM(live) : Matrix4x4.Identity;
		// The mesh's own alpha is multiplied by the fade: the ghost's exit alpha, or the entry
		// alpha while a live entity appears.
		_gpu.Draw(m.Mesh, world * viewProj, m.Alpha * (ghostAlpha ?? _fades.EnterAlpha(m.EntityId)), m.Texture);
	}

	private void DrawActor(ActorV a, CoreEntity? e, Camera.Rig rig, in Matrix4x4 viewProj,
		double seconds, float? ghostAlpha)
	{
		// A fading ghost is drawn even when its entity is hidden; a live actor is not.
		if (e is null || (ghostAlpha is null && e.Hidden)) return;
		// The actor is skipped when Camera.InLens reports it at the lens for this half height and
		// a 0.55 margin.
		if (Camera.InLens(_world.WorldPosition(e), a.HalfH, rig, 0.55)) return;
		var rotation = _world.WorldRotationAt(e, seconds);
		// Actors turn only about Y, so a posed figure stays upright whatever the entity's X and Z
		// rotation.
		var world = Matrix4x4.CreateRotationY(Rad((float)rotation.Y))
			* Matrix4x4.CreateTranslation(V3(_world.WorldPosition(e)));
		var worldViewProj = a.Local * world * viewProj;
		var alpha = ghostAlpha ?? _fades.EnterAlpha(a.EntityId);
		if (a.Figure is { } figure)
		{
			var style = AppearanceEffect.Opaque;
			var light = Lighting.Probe(
				V3(_world.WorldPosition(e)) + Vector3.UnitY * a.HalfH, _lights);
			// A translucent figure first writes its depth, so its nearer surfaces hide
			// the ones behind while it blends; opaque figures skip this pass.
			if (alpha < 0.999f) _gpu.DrawFigureDepth(figure, worldViewProj, alpha, style, light: light);
			_gpu.DrawFigure(figure, worldViewProj, alpha, style, light: light, depth: true);
		}
		else if (a.Mesh is { } mesh)
		{
			_gpu.Draw(mesh, worldViewProj, alpha, null, true);
		}
	}

	/// <summary>Whether the actor is translucent and so belongs in the back-to-front
	/// pass.</summary>
	private bool Transparent(ActorV a, CoreEntity? e, float? ghostAlpha) =>
		e is not null && (ghostAlpha ?? _fades.EnterAlpha(a.EntityId)) < 0.999f;

	/// <summary>
	/// 0.999 instead of 1 keeps alpha near 1 from rounding error in the opaque pass.
	/// </summary>
	private bool Transparent(MeshV m) => m.Alpha * _fades.EnterAlpha(m.EntityId) < 0.999f;

	/// <param name="ghost">A departed entity, still dissolving but already out of the
	/// world: it is drawn from this entity rather than looked up in a world it has
	/// left.</param>
	private void DrawSprite(SpriteV s, Camera.Rig rig, in Matrix4x4 viewProj, float? ghostAlpha, CoreEntity? ghost = null)
	{
		var e = ghost ?? _world.Get(s.EntityId);
		if (e is null || (ghostAlpha is null && e.Hidden)) return;
		var (_, right, up) = Camera.Basis(rig);
		var rightV = V3(right);
		var center = V3(_world.WorldPosition(e));
		// Full mode tilts the card with the camera; otherwise it stays upright along world Y and
		// only turns to face the eye.
		var upV = s.Billboard == BillboardMode.Full ? V3(up) : Vector3.UnitY;
		// Four corners, face toward the eye (back faces are culled).
		var p0 = center - rightV * s.HalfW - upV * s.HalfH;
		var p1 = center + rightV * s.HalfW - upV * s.HalfH;
		var p2 = center + rightV * s.HalfW + upV * s.HalfH;
		var p3 = center - rightV * s.HalfW + upV * s.HalfH;
		// A picture keeps its ink (77): the surface carries the colour, so the
		// vertex colour multiplies by white instead of tinting the bitmap.
		var cr = s.Canvas ? 1f : (float)s.Color.R;
		var cg = s.Canvas ? 1f : (float)s.Color.G;
		var cb = s.Canvas ? 1f : (float)s.Color.B;
		// The fade alpha is multiplied by the colour's own alpha.
		var alpha = (ghostAlpha ?? _fades.EnterAlpha(s.EntityId)) * (float)s.Color.A;
		if (s.Texture != null)
		{
			// u runs left→right edge of the card; v runs bottom→top so the image is upright.
			float[] verts =
			{
				p0.X, p0.Y, p0.Z, cr, cg, cb, 0f, 1f,
				p1.X, p1.Y, p1.Z, cr, cg, cb, 1f, 1f,
				p2.X, p2.Y, p2.Z, cr, cg, cb, 1f, 0f,
				p0.X, p0.Y, p0.Z, cr, cg, cb, 0f, 1f,
				p2.X, p2.Y, p2.Z, cr, cg, cb, 1f, 0f,
				p3.X, p3.Y, p3.Z, cr, cg, cb, 0f, 0f,
			};
			// Each textured vertex is 8 floats (position, colour, uv); two triangles give 48, and
			// the count passed is floats, not vertices.
			_gpu.DrawImmediate(verts, verts.Length, viewProj, alpha, s.Texture);
		}
		else
		{
			// Each untextured vertex is 6 floats, so the two triangles come to 36.
			float[] verts = { p0.X, p0.Y, p0.Z, cr, cg, cb, p1.X, p1.Y, p1.Z, cr, cg, cb, p2.X, p2.Y, p2.Z, cr, cg, cb,
				p0.X, p0.Y, p0.Z, cr, cg, cb, p2.X, p2.Y, p2.Z, cr, cg, cb, p3.X, p3.Y, p3.Z, cr, cg, cb };
			_gpu.DrawImmediate(verts, verts.Length, viewProj, alpha);
		}
	}

	private Matrix4x4 WorldM(CoreEntity e)
	{
		var r = _world.WorldRotationAt(e, _world.Time);
		var pos = Position(e);
		// With row vectors, this applies scale first, then X, Y and Z rotation in that order, then
		// translation.
		return Matrix4x4.CreateScale(V3(e.Scale)) *
			Matrix4x4.CreateRotationX(Rad((float)r.X)) *
			Matrix4x4.CreateRotationY(Rad((float)r.Y)) *
			Matrix4x4.CreateRotationZ(Rad((float)r.Z)) *
			Matrix4x4.CreateTranslation(V3(pos));
	}

	/// <summary>One socket's world point, for any live character. Posed figures read
	/// their skeleton; all others fall back to the convention anchors.</summary>
	public Vec3? Point(CoreEntity e, string socket) =>
		RigOf(e.Id) is { } rig ? Rigs.WorldPoint(_world, e, rig, socket) : Rigs.ConventionPoint(_world, e, socket);

	private Vec3 Position(CoreEntity e)
	{
		// A held entity sits at its carrier's socket point when the carrier and socket resolve;
		// otherwise it uses its own world position.
		if (e.Holder is { } holder && _world.Get(holder) is { } carrier && e.HeldSocket is { } socket &&
			Point(carrier, socket) is { } point) return point;
		return _world.WorldPosition(e);
	}

	public static Matrix4x4 View(Camera.Rig rig)
	{
		var eye = V3(rig.Eye);
		var (forward, _, up) = Camera.Basis(rig);
		return Matrix4x4.CreateLookAt(eye, eye + V3(forward), V3(up));
	}

	/// <summary>
	/// The rig's field of view is in degrees, so it is converted to radians here.
	/// </summary>
	public static Matrix4x4 Projection(Camera.Rig rig, double aspect) =>
		Matrix4x4.CreatePerspectiveFieldOfView((float)(rig.FovDeg * Math.PI / 180), (float)aspect, (float)rig.Near, (float)rig.Far);

	private static Vector3 V3(Vec3 v) => new((float)v.X, (float)v.Y, (float)v.Z);

	private static float Rad(float deg) => deg * MathF.PI / 180f;

	public void Dispose()
	{
		// Ghost meshes and figures were already removed from the draw lists, so they are freed
		// here separately.
		foreach (var ghost in _fades.Ghosts) DropGhost(ghost);
		foreach (var m in _meshes) _gpu.DropMesh(m.Mesh);
		foreach (var a in _actors) DropActor(a);
		// Canvas textures live apart from _textures, so both sets are freed.
		foreach (var t in _canvasTex.Values) _gpu.DropTexture(t);
		DropTextures();
		_meshes.Clear(); _sprites.Clear(); _actors.Clear(); _canvasTex.Clear();
	}

	private sealed record MeshV(string Record, string? EntityId, bool Moves, MeshInstance Source, int Bands,
		IGpuMesh Mesh, float Alpha, IGpuTex? Texture = null, bool Canvas = false)
	{
		public long BakeSig { get; set; }
	}

	private sealed record ActorV(string Record, string EntityId, float HalfH, IGpuFigure? Figure, IGpuMesh? Mesh,
		Matrix4x4 Local, Rig? Rig = null);

	private sealed record SpriteV(string Record, string EntityId, float HalfW, float HalfH, ColorDef Color,
		BillboardMode Billboard, IGpuTex? Texture, bool Canvas);

	private sealed record Ghost(List<MeshV> Meshes, ActorV? Actor, SpriteV? Sprite);
}
