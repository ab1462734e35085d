/*
 * Renders scenes with WebGPU through Silk.NET, with an optional window surface; frames are either
 * read back as RGBA bytes or presented. The constructor acquires an adapter and device, compiles
 * the WGSL shaders and builds every pipeline and the render targets; meshes, skinned figures and
 * textures are then created with New* calls and released with Drop* calls. A frame calls
 * BeginFrame or BeginTarget, which opens one command encoder and a scene pass, then any number of
 * Draw, DrawImmediate, DrawVfx and DrawFigure calls. Each of those copies a 256-byte uniform slot
 * into a CPU staging ring and binds it at a dynamic offset. EndScene composites the scene target
 * into the window-size colour texture; ReadFrame or Present then submits, uploading the ring first
 * and resetting the scratch vertex buffer, while EndTarget submits a render-target pass on its
 * own.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Native;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using Silk.NET.WebGPU;
using Silk.NET.WebGPU.Extensions.WGPU;
using Buffer = Silk.NET.WebGPU.Buffer;
using BindGroup = Silk.NET.WebGPU.BindGroup;
using BindGroupEntry = Silk.NET.WebGPU.BindGroupEntry;
using BindGroupLayout = Silk.NET.WebGPU.BindGroupLayout;
using BindGroupLayoutEntry = Silk.NET.WebGPU.BindGroupLayoutEntry;
using BufferDescriptor = Silk.NET.WebGPU.BufferDescriptor;
using BindGroupLayoutDescriptor = Silk.NET.WebGPU.BindGroupLayoutDescriptor;
using BindGroupDescriptor = Silk.NET.WebGPU.BindGroupDescriptor;
using CommandBufferDescriptor = Silk.NET.WebGPU.CommandBufferDescriptor;
using DeviceDescriptor = Silk.NET.WebGPU.DeviceDescriptor;
using InstanceDescriptor = Silk.NET.WebGPU.InstanceDescriptor;
using RequestAdapterOptions = Silk.NET.WebGPU.RequestAdapterOptions;
using RenderPassColorAttachment = Silk.NET.WebGPU.RenderPassColorAttachment;
using RenderPassDepthStencilAttachment = Silk.NET.WebGPU.RenderPassDepthStencilAttachment;
using RenderPassDescriptor = Silk.NET.WebGPU.RenderPassDescriptor;
using RenderPipelineDescriptor = Silk.NET.WebGPU.RenderPipelineDescriptor;
using SamplerDescriptor = Silk.NET.WebGPU.SamplerDescriptor;
using ShaderModuleDescriptor = Silk.NET.WebGPU.ShaderModuleDescriptor;
using ShaderModuleWGSLDescriptor = Silk.NET.WebGPU.ShaderModuleWGSLDescriptor;
using SurfaceConfiguration = Silk.NET.WebGPU.SurfaceConfiguration;
using SurfaceDescriptor = Silk.NET.WebGPU.SurfaceDescriptor;
using SurfaceTexture = Silk.NET.WebGPU.SurfaceTexture;
using Surface = Silk.NET.WebGPU.Surface;
using TextureDescriptor = Silk.NET.WebGPU.TextureDescriptor;
using TextureDataLayout = Silk.NET.WebGPU.TextureDataLayout;
using TextureViewDescriptor = Silk.NET.WebGPU.TextureViewDescriptor;
using SType = Silk.NET.WebGPU.SType;
using ChainedStruct = Silk.NET.WebGPU.ChainedStruct;
using Texture = Silk.NET.WebGPU.Texture;
using TextureView = Silk.NET.WebGPU.TextureView;
using VertexAttribute = Silk.NET.WebGPU.VertexAttribute;
using VertexBufferLayout = Silk.NET.WebGPU.VertexBufferLayout;
using ImageCopyBuffer = Silk.NET.WebGPU.ImageCopyBuffer;
using ImageCopyTexture = Silk.NET.WebGPU.ImageCopyTexture;
using ErrorCallback = Silk.NET.WebGPU.ErrorCallback;
using PfnErrorCallback = Silk.NET.WebGPU.PfnErrorCallback;
using RequestAdapterCallback = Silk.NET.WebGPU.RequestAdapterCallback;
using PfnRequestAdapterCallback = Silk.NET.WebGPU.PfnRequestAdapterCallback;
using RequestDeviceCallback = Silk.NET.WebGPU.RequestDeviceCallback;
using PfnRequestDeviceCallback = Silk.NET.WebGPU.PfnRequestDeviceCallback;

namespace GameRunner.Render;

// wgpu renderer. GPU resources are created and dropped in pairs (New*/Drop*).
public sealed partial class Gpu : IGpu, IDisposable
{
    /// <summary>
    /// A static or updatable vertex mesh in one GPU buffer. Verts divides the used float count by
    /// the per-vertex stride, so 99 floats at stride 9 give 11 vertices; Bands of 2 or more routes
    /// the mesh to the toon pipelines.
    /// </summary>
    public sealed class Mesh : IGpuMesh
    {
        internal unsafe Buffer* Buf;
        /// <summary>
        /// Floats is the count currently in use and Cap the count the buffer was allocated for, so
        /// UpdateMesh can shrink without reallocating. Stride is 9 floats (position, albedo, light)
        /// or 11 with uv.
        /// </summary>
        internal int Floats, Cap, Stride, Bands;
        /// <summary>
        /// Copied into each draw's uniform slot by Draw, where the shaders read roughness,
        /// metallic, unlit and emissive from it.
        /// </summary>
        internal MaterialLook Material;
        public int Verts => Floats / Stride;
        internal bool Toon => Bands >= 2;
    }

    /// <summary>
    /// A skinned figure: Dyn holds per-vertex position and normal, Stat the fixed attributes, Idx
    /// 32-bit indices and Pal the bone palette, which PalBind exposes as bind group 1.
    /// </summary>
    public sealed class Figure : IGpuFigure
    {
        internal unsafe Buffer* Dyn, Stat, Idx, Pal;
        internal unsafe BindGroup* PalBind;
        internal int Verts, Bands;
        /// <summary>
        /// The total index count; DrawFigure with a negative count draws from its first index up to
        /// this.
        /// </summary>
        public int Indices { get; internal set; }
        internal bool Toon => Bands >= 2;
        /// <summary>
        /// Index ranges (first index, index count, texture) drawn one after another, each with its
        /// own group-2 texture; a null texture falls back to the white 1x1 texture.
        /// </summary>
        internal (int First, int Count, Tex? T)[] Parts = Array.Empty<(int, int, Tex?)>();
    }

    /// <summary>
    /// A colour texture with its view, its group-1 bind group and its sampler. Ms, MsView, Depth
    /// and DepthView exist only for render targets, and only after EnsureTarget has created them.
    /// </summary>
    public sealed class Tex : IGpuTex
    {
        internal unsafe Texture* T;
        internal unsafe TextureView* View;
        internal unsafe BindGroup* Bind;
        internal unsafe Sampler* Samp;
        internal unsafe Texture* Ms;
        internal unsafe TextureView* MsView;
        internal unsafe Texture* Depth;
        internal unsafe TextureView* DepthView;
        /// <summary>
        /// Mipmapped holds only for wrapping textures that are not render targets; Linear remembers
        /// the clamp filter so a later wrap change can pick the matching sampler.
        /// </summary>
        internal bool RenderTarget, Linear, Mipmapped;
        /// <summary>
        /// Number of mip levels the texture was created with: 1 unless Mipmapped, else the full
        /// chain from MipCount.
        /// </summary>
        internal int Mips;
        public int W { get; internal set; }
        public int H { get; internal set; }
    }

    /// <summary>
    /// How a scene pipeline uses depth: ReadWrite for opaque draws, Read (test without write) for
    /// blended draws, Sky to write nothing and pass every test, None for window passes that have no
    /// depth attachment.
    /// </summary>
    private enum DepthMode : int
    {
        ReadWrite,
        Read,
        Sky,
        None
    }

    /// <summary>
    /// Opaque writes colour and depth, Depth writes depth only, Alpha blends colour and tests
    /// without writing depth.
    /// </summary>
    private enum FigurePass : int
    {
        Opaque,
        Depth,
        Alpha
    }

    /// <summary>
    /// Vertex layouts by float count: Color 6 (position, rgb), Rgba 7, ColorUv 8, ToonColor 9
    /// (position, albedo, light), ToonColorUv 11, Uv 5 (position, uv).
    /// </summary>
    private enum VertexKind : int
    {
        Color,
        Rgba,
        ColorUv,
        ToonColor,
        ToonColorUv,
        Uv
    }

    // One slot of the uniform ring (256 bytes), mirroring `struct U` in the WGSL.
    // tint multiplies the vertex colour and tint.a is the draw's alpha; toon = (bands,
    // back-face darkening, fog near, fog far); effect = (tint strength, bottom fade, 0, 0)
    // for figures and the bottom colour for the sky gradient; material = (roughness,
    // metallic, unlit, 0); emissive its self-lit colour; local* a figure's own light.
    // The four lighting vectors snapshot Lighting.Sky/Sun/Dir/Ground.
    private struct Slot
    {
        /// <summary>
        /// The matrix plus twelve vec4 fields make 64 + 12·16 = 256 bytes, exactly one ring slot of
        /// USize, so the field order must match the WGSL struct U member for member.
        /// </summary>
        public Matrix4x4 Mvp;
        public Vector4 Tint, Toon, Effect, Fog, Material, Emissive, LocalColor, LocalDir;
        public Vector4 Sky, Sun, Dir, Ground;
    }

    // The finish pass's uniform block, mirroring `struct S` in the finish WGSL.
    // size = (scene w/h, window w/h); lens = (half-width, half-height, near, far) from the
    // camera's half-tangents; the rest come from the RenderStyle.
    private struct FinishSlot
    {
        public Matrix4x4 Mvp;
        /// <summary>
        /// 64 + 11·16 = 240 bytes, which fits inside a 256-byte slot; PushFinish writes it into the
        /// same ring as Slot.
        /// </summary>
        public Vector4 Size, Lens, Line, Ink, Hand, Hatch, Tone, Paper, Grain, Color, Fade;
    }

    /// <summary>
    /// Slot spacing in the ring; dynamic uniform offsets must be multiples of the device's minimum
    /// uniform offset alignment, which is 256 bytes by default in WebGPU.
    /// </summary>
    private const int UStride = 256;
    private const int USize = 256;          // bytes bound per draw: struct U
    private const int UCap = 2048;          // draws per frame; the ring is 512 KB
    /// <summary>
    /// At five rows per bone this holds 160 bones; the palette binding's minimum size is 64 +
    /// 800·16 = 12864 bytes.
    /// </summary>
    private const int PaletteSlots = 800;   // vec4 rows of a figure's bone palette

    private readonly WebGPU _wgpu;
    /// <summary>
    /// Only the device poll is used from it, to wait for the readback mapping in ReadFrame.
    /// </summary>
    private readonly Wgpu _native;                    // wgpu-native extensions (DevicePoll)
    private unsafe readonly Instance* _instance;
    private unsafe readonly Device* _device;
    private unsafe readonly Queue* _queue;
    /// <summary>
    /// _w/_h is the window size; _lowW/_lowH is the scene render size taken from PixelViewport for
    /// the pixel scale.
    /// </summary>
    private int _w, _h, _lowW, _lowH;
    private readonly int _scale, _msaa;

    /// <summary>
    /// Also the source of the surface blit in Present, through _colorBind.
    /// </summary>
    private unsafe Texture* _color;                   // window-size colour, read back and presented
    private unsafe TextureView* _colorView;
    private unsafe BindGroup* _colorBind;
    private unsafe Texture* _low;                     // finish source when scale > 1 or styled
    private unsafe TextureView* _lowView;
    private unsafe BindGroup* _lowBind;
    /// <summary>
    /// Created only when the style is Styled; EndScene uses it to choose the finish pass over the
    /// plain blit.
    /// </summary>
    private unsafe BindGroup* _finishBind;  // (view, nearest, depth) for the finish pass
    private RenderStyle _style = RenderStyle.None;
    private Vector4 _lens;                  // (half-width, half-height, near, far): half-tangents + clip distances
    private unsafe Texture* _msColor;       // multisampled colour when msaa > 1
    private unsafe TextureView* _msColorView;
    private unsafe Texture* _depth;
    private unsafe TextureView* _depthView;
    private unsafe Buffer* _readback;
    /// <summary>
    /// Padded bytes per readback row, set together with _readback.
    /// </summary>
    private uint _bpr;
    /// <summary>
    /// Reused across ReadFrame calls while the window size is unchanged, so the returned array is
    /// overwritten by the next read.
    /// </summary>
    private byte[] _frame = Array.Empty<byte>();
    private unsafe readonly Surface* _surface;
    private readonly TextureFormat _surfaceFormat;
    private unsafe readonly RenderPipeline* _blitSurface;
    private unsafe readonly Buffer* _quad;

    /// <summary>
    /// Scene pipelines in opaque/alpha pairs; SetPipeline and DrawFigure choose between them by
    /// translucency.
    /// </summary>
    private unsafe readonly RenderPipeline* _colorOpaque, _colorAlpha;
    private unsafe readonly RenderPipeline* _meshOpaque, _meshAlpha;
    private unsafe readonly RenderPipeline* _spriteTexOpaque, _spriteTexAlpha;
    private unsafe readonly RenderPipeline* _skinOpaque, _skinAlpha, _skinDepth;
    private unsafe readonly RenderPipeline* _skinToonOpaque, _skinToonAlpha, _skinToonDepth;
    /// <summary>
    /// Group 1 of the figure pipelines: one uniform buffer holding the normal matrix and bone rows.
    /// </summary>
    private unsafe readonly BindGroupLayout* _paletteBgl;
    private unsafe readonly RenderPipeline* _texOpaque, _texAlpha;
    private unsafe readonly RenderPipeline* _toonOpaque, _toonAlpha;
    private unsafe readonly RenderPipeline* _toonTexOpaque, _toonTexAlpha;
    private unsafe readonly RenderPipeline* _vfxAlpha, _vfxAdd;
    private unsafe readonly RenderPipeline* _overlay, _blit, _finish, _skyGrad;
    private unsafe readonly BindGroupLayout* _uniformBgl;   // dynamic-offset uniform ring
    private unsafe readonly BindGroupLayout* _textureBgl;   // per-draw/per-object texture
    private unsafe readonly BindGroupLayout* _finishBgl;    // (scene, sampler, depth)
    /// <summary>
    /// Nearest-clamp for blits and UI, linear-clamp for smooth non-wrapping textures, linear-repeat
    /// with mip filtering for wrapping textures.
    /// </summary>
    private unsafe readonly Sampler* _nearest, _linearClamp, _linear;
    /// <summary>
    /// A 1x1 white texture bound for figure parts that have no texture.
    /// </summary>
    private readonly Tex _white;
    private unsafe readonly Buffer* _ubuf;
    private unsafe readonly BindGroup* _ubg;
    /// <summary>
    /// CPU copy of the uniform ring; slots are written here during the frame and uploaded in one
    /// write by Submit.
    /// </summary>
    private readonly byte[] _ustage = new byte[UCap * UStride];
    /// <summary>
    /// Slots used since the last BeginScene; each slot's byte offset is 256 times its index.
    /// </summary>
    private int _ucount;

    private Atmosphere _atm = Atmosphere.Default;

    // Immediate and particle vertices; the write position resets at each submit.
    private int _scratchUsed;
    private unsafe readonly Buffer* _scratch;
    private readonly int _scratchCap;

    /// <summary>
    /// The UI overlay texture, drawn over the window colour at the end of EndScene once UploadUi
    /// has run.
    /// </summary>
    private Tex? _ui;

    /// <summary>
    /// The frame's single encoder, created in BeginScene and finished in Submit; EndScene,
    /// ReadFrame and Present all record into it.
    /// </summary>
    private unsafe CommandEncoder* _encoder;
    /// <summary>
    /// The open scene pass that every draw method records into; it is only valid between
    /// BeginFrame/BeginTarget and EndScene/EndTarget.
    /// </summary>
    private unsafe RenderPassEncoder* _pass;

    /// <summary>
    /// Carries the adapter and then the device pointer out of the request callbacks; the
    /// constructor reads it right after each request returns, so it depends on the callback having
    /// run by then on this thread.
    /// </summary>
    [ThreadStatic] private static nint _pending;
    /// <summary>
    /// Readback map status written by the map callback: 0 while waiting, 1 on success, -1 on
    /// failure.
    /// </summary>
    [ThreadStatic] private static int _mapped;

    /// <summary>
    /// Decides whether the surface blit must convert its sRGB-encoded bytes to linear before an
    /// sRGB surface encodes them again.
    /// </summary>
    private static bool IsSrgb(TextureFormat format) => format == TextureFormat.Rgba8UnormSrgb || format == TextureFormat.Bgra8UnormSrgb;

    public int W => _w;
    public int H => _h;
    /// <summary>
    /// Scene width and height are the pixel-scaled size the scene pass renders at, not the window
    /// size.
    /// </summary>
    public int SceneW => _lowW;
    public int SceneH => _lowH;
    public int Scale => _scale;

    public unsafe Gpu(int w, int h, int pixelScale = 1, int msaa = 1, IView? window = null)
    {
        // Sizes are stored first because the scene viewport, the lens aspect and CreateTargets all
        // depend on them.
        _w = w; _h = h;
        // Scene pipelines and depth use the msaa sample count; window passes are single-sample.
        _msaa = Math.Max(1, msaa);
        // A pixel scale below 1 is treated as 1, so the scene is never larger than the window.
        _scale = Math.Max(1, pixelScale);
        var view = PixelViewport.From(w, h, _scale); _lowW = view.W; _lowH = view.H;
        _wgpu = WebGPU.GetApi();
        // The instance comes first; the surface and adapter are both created from it.
        _instance = _wgpu.CreateInstance(new InstanceDescriptor());
        // Without a window there is no surface: _surfaceFormat and _blitSurface stay unset and
        // frames can only be read back.
        if (window is not null)
            _surface = WebGPUSurface.CreateWebGPUSurface(window, _wgpu, _instance);
        // Asks for a high-performance adapter; with a surface it must be able to present to it,
        // and when headless CompatibleSurface is null.
        _wgpu.InstanceRequestAdapter(_instance, new RequestAdapterOptions { PowerPreference = PowerPreference.HighPerformance, CompatibleSurface = _surface },
            new PfnRequestAdapterCallback(new RequestAdapterCallback((RequestAdapterStatus status, Adapter* a, byte* msg, void* _) => { if (status != RequestAdapterStatus.Success) throw new InvalidOperationException("wgpu adapter: " + Marshal.PtrToStringAnsi((nint)msg)); _pending = (nint)a; })), null);
        // The adapter pointer is read from the thread-static the callback filled; a null here
        // means no adapter was produced.
        var adapter = (Adapter*)_pending;
        if (adapter == null) throw new InvalidOperationException("wgpu: no adapter");
        _wgpu.AdapterRequestDevice(adapter, new DeviceDescriptor(),
            new PfnRequestDeviceCallback(new RequestDeviceCallback((RequestDeviceStatus status, Device* d, byte* msg, void* _) => { if (status != RequestDeviceStatus.Success) throw new InvalidOperationException("wgpu device: " + Marshal.PtrToStringAnsi((nint)msg)); _pending = (nint)d; })), null);
        _device = (Device*)_pending;
        if (_device == null) throw new InvalidOperationException("wgpu: no device");
        // Uncaptured validation and device errors are printed to standard error instead of
        // throwing, so rendering continues after them.
        _wgpu.DeviceSetUncapturedErrorCallback(_device, new PfnErrorCallback(new ErrorCallback((ErrorType type, byte* msg, void* _) =>
            Console.Error.WriteLine($"wgpu error ({type}): {Marshal.PtrToStringAnsi((nint)msg)}"))), null);
        // The wgpu-native extension is required because ReadFrame blocks on its DevicePoll.
        if (!_wgpu.TryGetDeviceExtension(null, out _native))
            throw new InvalidOperationException("wgpu-native extension unavailable");
        // All uploads and submissions go through this single queue.
        _queue = _wgpu.DeviceGetQueue(_device);

        // Binding 0 of every scene pipeline: one slot of the uniform ring at a dynamic offset.
        var uEntry = new BindGroupLayoutEntry
        {
            Binding = 0, Visibility = ShaderStage.Vertex | ShaderStage.Fragment,
            Buffer = new BufferBindingLayout { Type = BufferBindingType.Uniform, HasDynamicOffset = true, MinBindingSize = USize }
        };
        // MinBindingSize equals USize, the byte size of Slot, so each dynamic offset exposes
        // exactly one slot to the shaders.
        _uniformBgl = _wgpu.DeviceCreateBindGroupLayout(_device, new BindGroupLayoutDescriptor { Entries = &uEntry, EntryCount = 1 });

        // The common texture layout: a filterable 2D float texture and a filtering sampler, used
        // as group 1 of textured scene pipelines and as group 2 of figure pipelines.
        var tEntries = stackalloc BindGroupLayoutEntry[2];
        tEntries[0] = new BindGroupLayoutEntry
        {
            Binding = 0, Visibility = ShaderStage.Fragment,
            Texture = new TextureBindingLayout { SampleType = TextureSampleType.Float, ViewDimension = TextureViewDimension.Dimension2D }
        };
        tEntries[1] = new BindGroupLayoutEntry
        {
            Binding = 1, Visibility = ShaderStage.Fragment,
            Sampler = new SamplerBindingLayout { Type = SamplerBindingType.Filtering }
        };
        _textureBgl = _wgpu.DeviceCreateBindGroupLayout(_device,
            new BindGroupLayoutDescriptor { Entries = tEntries, EntryCount = 2 });

        // The finish pass reads depth with textureLoad; a multisampled target binds as
        // texture_depth_multisampled_2d.
        var fEntries = stackalloc BindGroupLayoutEntry[3];
        // The finish layout reuses the texture and sampler entries so the scene colour binds the
        // same way, then adds the depth texture at binding 2.
        fEntries[0] = tEntries[0];
        fEntries[1] = tEntries[1];
        fEntries[2] = new BindGroupLayoutEntry
        {
            Binding = 2, Visibility = ShaderStage.Fragment,
            Texture = new TextureBindingLayout
            {
                SampleType = TextureSampleType.Depth, ViewDimension = TextureViewDimension.Dimension2D,
                Multisampled = _msaa > 1
            }
        };
        _finishBgl = _wgpu.DeviceCreateBindGroupLayout(_device,
            new BindGroupLayoutDescriptor { Entries = fEntries, EntryCount = 3 });

        // Samplers are shared by every texture; TextureSampler picks one from the wrap and linear
        // flags.
        _nearest = MakeSampler(FilterMode.Nearest, AddressMode.ClampToEdge);
        _linearClamp = MakeSampler(FilterMode.Linear, AddressMode.ClampToEdge);
        _linear = MakeSampler(FilterMode.Linear, AddressMode.Repeat, MipmapFilterMode.Linear);
        // Created here because the mesh and figure code binds its bind group whenever a part has
        // no texture.
        _white = NewTexture([255, 255, 255, 255], 1, 1, false);

        // Palette: the normal matrix, then PaletteSlots vec4 rows of bones.
        var pEntry = new BindGroupLayoutEntry
        {
            Binding = 0, Visibility = ShaderStage.Vertex,
            Buffer = new BufferBindingLayout { Type = BufferBindingType.Uniform, MinBindingSize = 64 + PaletteSlots * 16 }
        };
        // A plain uniform binding without a dynamic offset: each figure has its own palette buffer
        // and bind group.
        _paletteBgl = _wgpu.DeviceCreateBindGroupLayout(_device,
            new BindGroupLayoutDescriptor { Entries = &pEntry, EntryCount = 1 });

        // Shared WGSL prelude for the scene shaders. Vertex colours and texels are treated as sRGB
        // and decoded with to_linear, lit, then re-encoded with to_srgb, because the Rgba8Unorm
        // targets store sRGB-encoded bytes. finish returns albedo plus emissive unchanged for
        // unlit materials; otherwise diffuse is albedo·light scaled by 1 − 0.35·metallic, plus a
        // highlight f0·peak·gloss·0.45 where peak is the brightest channel of light above the
        // floor light and gloss is (1 − roughness)². For roughness 0.5 gloss is 0.25. fogmix
        // blends toward the fog colour linearly in clip w between toon.z and toon.w and is off
        // when far is not beyond near.
        const string uniforms =
            "struct U {\n" +
            "    mvp: mat4x4<f32>, tint: vec4<f32>, toon: vec4<f32>, effect: vec4<f32>, fog: vec4<f32>,\n" +
            "    material: vec4<f32>, emissive: vec4<f32>, localColor: vec4<f32>, localDir: vec4<f32>,\n" +
            "    sky: vec4<f32>, sun: vec4<f32>, ldir: vec4<f32>, ground: vec4<f32>\n" +
            "};\n" +
            "@group(0) @binding(0) var<uniform> u: U;\n" +
            "fn to_linear(c: vec3<f32>) -> vec3<f32> {\n" +
            "    let lo = c / vec3<f32>(12.92);\n" +
            "    let hi = pow((c + vec3<f32>(0.055)) / vec3<f32>(1.055), vec3<f32>(2.4));\n" +
            "    return select(lo, hi, c > vec3<f32>(0.04045));\n" +
            "}\n" +
            "fn to_srgb(c0: vec3<f32>) -> vec3<f32> {\n" +
            "    let c = clamp(c0, vec3<f32>(0.0), vec3<f32>(1.0));\n" +
            "    let lo = c * vec3<f32>(12.92);\n" +
            "    let hi = vec3<f32>(1.055) * pow(c, vec3<f32>(1.0 / 2.4)) - vec3<f32>(0.055);\n" +
            "    return select(lo, hi, c > vec3<f32>(0.0031308));\n" +
            "}\n" +
            // Identity up to the knee, then an exponential shoulder that approaches 1.0.
            "fn tonemap(c0: vec3<f32>) -> vec3<f32> {\n" +
            "    let c = max(c0, vec3<f32>(0.0));\n" +
            "    let knee = vec3<f32>(KNEE);\n" +
            "    let shoulder = knee + (1.0 - knee) * (1.0 - exp(-(c - knee) / (1.0 - knee)));\n" +
            "    return select(c, shoulder, c > knee);\n" +
            "}\n" +
            "fn floor_light() -> vec3<f32> { return min(u.sky.rgb, u.ground.rgb); }\n" +
            "fn finish(albedo: vec3<f32>, light: vec3<f32>) -> vec3<f32> {\n" +
            "    if (u.material.z > 0.5) { return to_srgb(albedo + u.emissive.rgb); }\n" +
            "    let metal = clamp(u.material.y, 0.0, 1.0);\n" +
            "    var gloss = 1.0 - clamp(u.material.x, 0.0, 1.0);\n" +
            "    gloss = gloss * gloss;\n" +
            "    let direct = max(light - floor_light(), vec3<f32>(0.0));\n" +
            "    let peak = max(direct.r, max(direct.g, direct.b));\n" +
            "    let f0 = mix(vec3<f32>(0.04), albedo, metal);\n" +
            "    let diffuse = albedo * light * (1.0 - metal * 0.35);\n" +
            "    return to_srgb(tonemap(diffuse + f0 * peak * gloss * 0.45 + u.emissive.rgb));\n" +
            "}\n" +
            "fn darken(c: vec3<f32>, amount: f32) -> vec3<f32> { return to_srgb(to_linear(c) * amount); }\n" +
            "fn tintmix(c: vec3<f32>) -> vec3<f32> {\n" +
            "    return to_srgb(mix(to_linear(c), to_linear(u.tint.rgb), u.effect.x));\n" +
            "}\n" +
            "fn fogmix(c: vec3<f32>, w: f32) -> vec3<f32> {\n" +
            "    if (u.toon.w <= u.toon.z) { return c; }\n" +
            "    let t = clamp((w - u.toon.z) / (u.toon.w - u.toon.z), 0.0, 1.0);\n" +
            "    return to_srgb(mix(to_linear(c), to_linear(u.fog.rgb), t));\n" +
            "}";
        // With a knee of 0.75, values up to 0.75 pass through; 1.0 maps to 0.75 + 0.25·(1 − e⁻¹) ≈
        // 0.908, and larger values approach 1.0.
        const float knee = 0.75f;
        // Formatted with the invariant culture so the WGSL literal always has a decimal point,
        // here "0.75".
        var struct_ = uniforms.Replace("KNEE", knee.ToString("0.00", CultureInfo.InvariantCulture)) + "\n";

        // Unlit coloured geometry: vertex rgb times tint, alpha from tint.a, plus distance fog; it
        // serves the 6-float Color layout.
        var shader = Shader(struct_ + "struct VOut { @builtin(position) pos: vec4<f32>, @location(0) col: vec4<f32>, @location(1) fogw: f32 };\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) col: vec3<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.col = vec4<f32>(col, 1.0) * u.tint;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    return o;\n" +
            "}\n" +
            "@fragment\nfn fs_main(@location(0) col: vec4<f32>, @location(1) fogw: f32) -> @location(0) vec4<f32> {\n" +
            "    return vec4<f32>(fogmix(col.rgb, fogw), col.a);\n" +
            "}");

        // Lit mesh with per-vertex albedo and precomputed light. Back faces are darkened to 7 % in
        // linear light when toon.y is set, which Draw sets from its twoSided flag; the output
        // alpha is the draw alpha alone.
        var meshShader = Shader(struct_ + "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>, @location(0) albedo: vec3<f32>,\n" +
            "    @location(1) light: vec3<f32>, @location(2) fogw: f32\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) albedo: vec3<f32>, @location(2) light: vec3<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.albedo = albedo;\n" +
            "    o.light = light;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    return o;\n" +
            "}\n" +
            "@fragment\nfn fs_main(@location(0) albedo: vec3<f32>, @location(1) light: vec3<f32>, @location(2) fogw: f32,\n" +
            "    @builtin(front_facing) front: bool) -> @location(0) vec4<f32> {\n" +
            "    var c = finish(to_linear(albedo), light);\n" +
            "    if (u.toon.y > 0.5 && !front) { c = darken(c, 0.07); }\n" +
            "    return vec4<f32>(fogmix(c, fogw), u.tint.a);\n" +
            "}");

        // Sprite-style textured geometry: the texel is multiplied by the vertex colour in linear
        // light and not lit. Texels with alpha at or below 0.01 are discarded, so cut-out edges
        // leave no depth in opaque draws.
        var texturedMeshShader = Shader(struct_ + "@group(1) @binding(0) var tex: texture_2d<f32>;\n" +
            "@group(1) @binding(1) var samp: sampler;\n" +
            "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>, @location(0) col: vec3<f32>,\n" +
            "    @location(1) uv: vec2<f32>, @location(2) fogw: f32\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) col: vec3<f32>, @location(2) uv: vec2<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.col = col;\n" +
            "    o.uv = uv;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    return o;\n" +
            "}\n" +
            "@fragment\nfn fs_main(@location(0) col: vec3<f32>, @location(1) uv: vec2<f32>, @location(2) fogw: f32) -> @location(0) vec4<f32> {\n" +
            "    let sample = textureSample(tex, samp, uv);\n" +
            "    if (sample.a <= 0.01) { discard; }\n" +
            "    let c = to_srgb(to_linear(sample.rgb) * to_linear(col));\n" +
            "    return vec4<f32>(fogmix(c, fogw), sample.a * u.tint.a);\n" +
            "}");

        // Particles: position + RGBA per vertex, drawn as given.
        var vfxShader = Shader(struct_ + "struct VOut { @builtin(position) pos: vec4<f32>, @location(0) col: vec4<f32> };\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) col: vec4<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.col = col;\n" +
            "    return o;\n" +
            "}\n" +
            "@fragment\nfn fs_main(@location(0) col: vec4<f32>) -> @location(0) vec4<f32> { return col; }");

        // Lit textured mesh using the 11-float layout: the texel times albedo goes through finish
        // with the vertex light, with the same cut-out discard and back-face darkening as the
        // untextured lit mesh.
        var litTexShader = Shader(struct_ + "@group(1) @binding(0) var tex: texture_2d<f32>;\n" +
            "@group(1) @binding(1) var samp: sampler;\n" +
            "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>,\n" +
            "    @location(0) albedo: vec3<f32>, @location(1) light: vec3<f32>,\n" +
            "    @location(2) uv: vec2<f32>, @location(3) fogw: f32,\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) albedo: vec3<f32>,\n" +
            "    @location(2) light: vec3<f32>, @location(3) uv: vec2<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.albedo = albedo;\n" +
            "    o.light = light;\n" +
            "    o.uv = uv;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    return o;\n" +
            "}\n" +
            "@fragment\nfn fs_main(@location(0) albedo: vec3<f32>, @location(1) light: vec3<f32>, @location(2) uv: vec2<f32>,\n" +
            "    @location(3) fogw: f32, @builtin(front_facing) front: bool) -> @location(0) vec4<f32> {\n" +
            "    let sample = textureSample(tex, samp, uv);\n" +
            "    if (sample.a <= 0.01) { discard; }\n" +
            "    var c = finish(to_linear(sample.rgb) * to_linear(albedo), light);\n" +
            "    if (u.toon.y > 0.5 && !front) { c = darken(c, 0.07); }\n" +
            "    return vec4<f32>(fogmix(c, fogw), sample.a * u.tint.a);\n" +
            "}");

        // Toon banding: light above the floor is quantised into toon.x - 1 steps with a
        // soft, derivative-wide edge between them.
        const string band =
            "fn band(light: vec3<f32>) -> vec3<f32> {\n" +
            "    let steps = max(u.toon.x - 1.0, 1.0);\n" +
            "    let base = floor_light();\n" +
            "    let span = max(vec3<f32>(1.0) - base, vec3<f32>(0.01));\n" +
            "    let scaled = clamp((light - base) / span, vec3<f32>(0.0), vec3<f32>(1.0)) * steps;\n" +
            "    let lo = floor(scaled);\n" +
            "    let edge = clamp(fwidth(scaled), vec3<f32>(0.001), vec3<f32>(0.25));\n" +
            "    let level = lo + smoothstep(vec3<f32>(0.5) - edge, vec3<f32>(0.5) + edge, fract(scaled));\n" +
            "    return base + level / steps * span;\n" +
            "}";
        // Toon mesh: band snaps the light above floor_light onto toon.x − 1 levels, switching
        // halfway between them. With 4 bands (3 steps), a floor of 0.2 and light 0.5, scaled =
        // (0.3/0.8)·3 = 1.125, the level stays 1, and the result is 0.2 + 1/3·0.8 ≈ 0.467.
        var toonMeshShader = Shader(struct_ +
            "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>,\n" +
            "    @location(0) col: vec4<f32>,\n" +
            "    @location(1) light: vec3<f32>,\n" +
            "    @location(2) fogw: f32,\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) col: vec3<f32>, @location(2) light: vec3<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.col = vec4<f32>(col, 1.0) * u.tint;\n" +
            "    o.light = light;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    return o;\n" +
            "}" +
            band +
            "@fragment\nfn fs_main(@location(0) col: vec4<f32>, @location(1) light: vec3<f32>, @location(2) fogw: f32, @builtin(front_facing) front: bool) -> @location(0) vec4<f32> {\n" +
            "    var c = finish(to_linear(col.rgb), band(light));\n" +
            "    if (u.toon.y > 0.5 && !front) { c = darken(c, 0.07); }\n" +
            "    return vec4<f32>(fogmix(c, fogw), u.tint.a);\n" +
            "}");

        // Toon textured mesh: texel times vertex colour, banded light and fog. Unlike the
        // untextured toon shader its fragment stage has no back-face darkening.
        var toonTexturedMeshShader = Shader(struct_ +
            "@group(1) @binding(0) var tex: texture_2d<f32>;\n" +
            "@group(1) @binding(1) var samp: sampler;\n" +
            "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>,\n" +
            "    @location(0) col: vec4<f32>,\n" +
            "    @location(1) light: vec3<f32>,\n" +
            "    @location(2) uv: vec2<f32>,\n" +
            "    @location(3) fogw: f32,\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) col: vec3<f32>, @location(2) light: vec3<f32>, @location(3) uv: vec2<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.col = vec4<f32>(col, 1.0) * u.tint;\n" +
            "    o.light = light;\n" +
            "    o.uv = uv;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    return o;\n" +
            "}" +
            band +
            "@fragment\nfn fs_main(@location(0) col: vec4<f32>, @location(1) light: vec3<f32>, @location(2) uv: vec2<f32>, @location(3) fogw: f32) -> @location(0) vec4<f32> {\n" +
            "    let sample = textureSample(tex, samp, uv);\n" +
            "    if (sample.a <= 0.01) { discard; }\n" +
            "    let c = finish(to_linear(sample.rgb) * to_linear(col.rgb), band(light));\n" +
            "    return vec4<f32>(fogmix(c, fogw), sample.a * u.tint.a);\n" +
            "}");

        // Shared figure WGSL. Each bone occupies five palette rows: three rows of a 3x4 matrix, a
        // rotation quaternion and a dual part. skin uses the matrix rows for every weight when any
        // weighted bone has a quaternion of squared length below 0.5, dividing the position by the
        // total weight; otherwise it blends quaternions with sign alignment, normalises them, and
        // turns the dual part into a translation through 2·d·conj(r). A zero total weight or a
        // degenerate blend leaves the vertex unskinned. illum mixes ground to sky by normal height
        // and adds the sun and local light; a zero normal yields full white.
        const string figureCommon =
            "struct Pal { nmat: mat4x4<f32>, bones: array<vec4<f32>, BONESLOTS> };\n" +
            "@group(1) @binding(0) var<uniform> pal: Pal;\n" +
            // group 2: the part's own base-colour texture.
            "@group(2) @binding(0) var ctex: texture_2d<f32>;\n" +
            "@group(2) @binding(1) var csamp: sampler;\n" +
            // uv.x < -0.5 = no texture bound: the vertex colour alone.
            "fn cloth(albedo: vec3<f32>, uv: vec2<f32>) -> vec3<f32> {\n" +
            "    let texel = to_linear(textureSample(ctex, csamp, uv).rgb);\n" +
            "    return to_linear(albedo) * select(texel, vec3<f32>(1.0), uv.x < -0.5);\n" +
            "}\n" +
            "struct Skinned { p: vec3<f32>, n: vec3<f32> };\n" +
            "fn qrot(q: vec4<f32>, v: vec3<f32>) -> vec3<f32> {\n" +
            "    let t = 2.0 * cross(q.xyz, v);\n" +
            "    return v + q.w * t + cross(q.xyz, t);\n" +
            "}\n" +
            // Each bone is 5 rows: a 3x4 matrix, a rotation quaternion, a translation.
            // A weighted bone with a zero quaternion switches the vertex to a matrix blend.
            "fn skin(p: vec3<f32>, n: vec3<f32>, j: vec4<u32>, w: vec4<f32>) -> Skinned {\n" +
            "    var s: Skinned;\n" +
            "    var rigid = true;\n" +
            "    for (var c = 0u; c < 4u; c++) {\n" +
            "        let qr = pal.bones[j[c] * 5u + 3u];\n" +
            "        if (w[c] > 0.0 && dot(qr, qr) < 0.5) { rigid = false; }\n" +
            "    }\n" +
            "    if (!rigid) {\n" +
            "        var ap = vec3<f32>(0.0);\n" +
            "        var an = vec3<f32>(0.0);\n" +
            "        var t = 0.0;\n" +
            "        for (var c = 0u; c < 4u; c++) {\n" +
            "            let lw = w[c];\n" +
            "            if (lw <= 0.0) { continue; }\n" +
            "            let b = j[c] * 5u;\n" +
            "            let hp = vec4<f32>(p, 1.0);\n" +
            "            ap += vec3<f32>(dot(pal.bones[b], hp), dot(pal.bones[b + 1u], hp), dot(pal.bones[b + 2u], hp)) * lw;\n" +
            "            an += vec3<f32>(dot(pal.bones[b].xyz, n), dot(pal.bones[b + 1u].xyz, n), dot(pal.bones[b + 2u].xyz, n)) * lw;\n" +
            "            t += lw;\n" +
            "        }\n" +
            "        if (t > 1e-4) { s.p = ap / t; s.n = an; } else { s.p = p; s.n = n; }\n" +
            "        return s;\n" +
            "    }\n" +
            "    var r = vec4<f32>(0.0);\n" +
            "    var d = vec4<f32>(0.0);\n" +
            "    var first = vec4<f32>(0.0);\n" +
            "    var total = 0.0;\n" +
            "    for (var c = 0u; c < 4u; c++) {\n" +
            "        var lw = w[c];\n" +
            "        if (lw <= 0.0) { continue; }\n" +
            "        let b = j[c] * 5u;\n" +
            "        let qr = pal.bones[b + 3u];\n" +
            // q and -q are one rotation, so opposite representatives must not cancel.
            "        if (total == 0.0) { first = qr; } else if (dot(qr, first) < 0.0) { lw = -lw; }\n" +
            "        r += qr * lw;\n" +
            "        d += pal.bones[b + 4u] * lw;\n" +
            "        total += abs(lw);\n" +
            "    }\n" +
            "    let len = length(r);\n" +
            "    if (total <= 1e-4 || len < 1e-6) { s.p = p; s.n = n; return s; }\n" +
            "    r = r / len;\n" +
            "    d = d / len;\n" +
            "    let cj = vec4<f32>(-r.xyz, r.w);\n" +
            "    let tv = 2.0 * (d.w * cj.xyz + cj.w * d.xyz + cross(d.xyz, cj.xyz));\n" +
            "    s.p = qrot(r, p) + tv;\n" +
            "    s.n = qrot(r, n);\n" +
            "    return s;\n" +
            "}\n" +
            "fn lspace(v: vec3<f32>) -> vec3<f32> {\n" +
            "    return vec3<f32>(dot(pal.nmat[0].xyz, v), dot(pal.nmat[1].xyz, v), dot(pal.nmat[2].xyz, v));\n" +
            "}\n" +
            "fn illum(n: vec3<f32>) -> vec3<f32> {\n" +
            "    let l2 = dot(n, n);\n" +
            "    if (l2 < 1e-10) { return vec3<f32>(1.0); }\n" +
            "    let nn = n / sqrt(l2);\n" +
            "    return mix(u.ground.rgb, u.sky.rgb, nn.y * 0.5 + 0.5)\n" +
            "        + max(0.0, dot(nn, u.ldir.xyz)) * u.sun.rgb\n" +
            "        + max(0.0, dot(nn, u.localDir.xyz)) * u.localColor.rgb;\n" +
            "}\n" +
            "fn band3(light: vec3<f32>) -> vec3<f32> {\n" +
            "    if (u.toon.x < BANDMIN) { return light; }\n" +
            "    let steps = max(u.toon.x - 1.0, 1.0);\n" +
            "    let base = floor_light();\n" +
            "    let span = max(vec3<f32>(1.0) - base, vec3<f32>(0.01));\n" +
            "    let scaled = clamp((light - base) / span, vec3<f32>(0.0), vec3<f32>(1.0)) * steps;\n" +
            "    let lo = floor(scaled);\n" +
            "    let edge = clamp(fwidth(scaled), vec3<f32>(0.001), vec3<f32>(0.25));\n" +
            "    let level = lo + smoothstep(vec3<f32>(0.5) - edge, vec3<f32>(0.5) + edge, fract(scaled));\n" +
            "    return base + level / steps * span;\n" +
            "}\n" +
            // Screen-space geometric normal, flipped to face the viewer.
            "fn geometric(lpos: vec3<f32>, front: bool) -> vec3<f32> {\n" +
            "    var n = cross(dpdx(lpos), dpdy(lpos));\n" +
            "    if (!front) { n = -n; }\n" +
            "    return n;\n" +
            "}";
        // Substituted as "2.0": band3 returns the light unbanded below two bands, matching the
        // Figure.Toon test.
        const int toonFigureBandMin = 2;          // steps below 2 are the unbanded draw
        // The palette array length and the band threshold are substituted before compiling, so the
        // WGSL array matches PaletteSlots.
        var figureStruct = struct_ + figureCommon
            .Replace("BONESLOTS", PaletteSlots.ToString(CultureInfo.InvariantCulture))
            .Replace("BANDMIN", toonFigureBandMin.ToString("0.0", CultureInfo.InvariantCulture));

        // Non-toon figure shader. Light and albedo are flat-interpolated, so each triangle takes
        // one value from its provoking vertex; vertices with zero normals are lit per fragment
        // from the screen-space geometric normal instead. When effect.y is positive, alpha fades
        // in over height 0 to effect.y, and fragments whose alpha is at or below 0.01 are
        // discarded; tintmix then pulls colour toward tint by effect.x.
        var litFigureShader = Shader(figureStruct +
            "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>,\n" +
            // flat: one light per triangle.
            "    @location(0) @interpolate(flat) light: vec3<f32>,\n" +
            "    @location(1) @interpolate(flat) albedo: vec3<f32>,\n" +
            "    @location(2) hasn: f32,\n" +
            "    @location(3) lpos: vec3<f32>,\n" +
            "    @location(4) height: f32,\n" +
            "    @location(5) fogw: f32,\n" +
            "    @location(6) uv: vec2<f32>,\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) nrm: vec3<f32>, @location(2) col: vec3<f32>,\n" +
            "    @location(3) joints: vec4<u32>, @location(4) weights: vec4<f32>, @location(5) height: f32,\n" +
            "    @location(6) uv: vec2<f32>) -> VOut {\n" +
            "    let s = skin(pos, nrm, joints, weights);\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(s.p, 1.0);\n" +
            "    o.albedo = col;\n" +
            "    o.hasn = select(0.0, 1.0, dot(nrm, nrm) > 1e-10);\n" +
            "    o.lpos = lspace(s.p);\n" +
            "    o.height = height;\n" +
            "    o.light = illum(lspace(s.n));\n" +
            "    o.fogw = o.pos.w;\n" +
            "    o.uv = uv;\n" +
            "    return o;\n" +
            "}\n" +
            // Vertices without a normal are lit from the geometric normal instead.
            "@fragment\nfn fs_main(@location(0) @interpolate(flat) light: vec3<f32>, @location(1) @interpolate(flat) albedo: vec3<f32>,\n" +
            "    @location(2) hasn: f32, @location(3) lpos: vec3<f32>, @location(4) height: f32,\n" +
            "    @location(5) fogw: f32, @location(6) uv: vec2<f32>, @builtin(front_facing) front: bool) -> @location(0) vec4<f32> {\n" +
            "    var l = light;\n" +
            "    if (hasn < 0.5) { l = illum(geometric(lpos, front)); }\n" +
            "    var c = finish(cloth(albedo, uv), l);\n" +
            "    if (u.toon.y > 0.5 && !front) { c = darken(c, 0.07); }\n" +
            "    let fade = select(1.0, smoothstep(0.0, u.effect.y, height), u.effect.y > 0.0);\n" +
            "    let alpha = u.tint.a * fade;\n" +
            "    if (alpha <= 0.01) { discard; }\n" +
            "    return vec4<f32>(fogmix(tintmix(c), fogw), alpha);\n" +
            "}");

        // Toon figure shader: the same skinning and fallbacks, but light is interpolated smoothly
        // and quantised per fragment by band3, so the band edges follow the surface rather than
        // triangle boundaries.
        var toonFigureShader = Shader(figureStruct +
            "struct VOut {\n" +
            "    @builtin(position) pos: vec4<f32>,\n" +
            "    @location(0) albedo: vec3<f32>,\n" +
            "    @location(1) light: vec3<f32>,\n" +
            "    @location(2) hasn: f32,\n" +
            "    @location(3) lpos: vec3<f32>,\n" +
            "    @location(4) height: f32,\n" +
            "    @location(5) fogw: f32,\n" +
            "    @location(6) uv: vec2<f32>,\n" +
            "};\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) nrm: vec3<f32>, @location(2) col: vec3<f32>,\n" +
            "    @location(3) joints: vec4<u32>, @location(4) weights: vec4<f32>, @location(5) height: f32,\n" +
            "    @location(6) uv: vec2<f32>) -> VOut {\n" +
            "    let s = skin(pos, nrm, joints, weights);\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(s.p, 1.0);\n" +
            "    o.albedo = col;\n" +
            "    o.light = illum(lspace(s.n));\n" +
            "    o.hasn = select(0.0, 1.0, dot(nrm, nrm) > 1e-10);\n" +
            "    o.lpos = lspace(s.p);\n" +
            "    o.height = height;\n" +
            "    o.fogw = o.pos.w;\n" +
            "    o.uv = uv;\n" +
            "    return o;\n" +
            "}\n" +
            "@fragment\nfn fs_main(@location(0) albedo: vec3<f32>, @location(1) light: vec3<f32>,\n" +
            "    @location(2) hasn: f32, @location(3) lpos: vec3<f32>, @location(4) height: f32,\n" +
            "    @location(5) fogw: f32, @location(6) uv: vec2<f32>, @builtin(front_facing) front: bool) -> @location(0) vec4<f32> {\n" +
            "    var l = light;\n" +
            "    if (hasn < 0.5) { l = illum(geometric(lpos, front)); }\n" +
            "    var c = finish(cloth(albedo, uv), band3(l));\n" +
            "    if (u.toon.y > 0.5 && !front) { c = darken(c, 0.07); }\n" +
            "    let fade = select(1.0, smoothstep(0.0, u.effect.y, height), u.effect.y > 0.0);\n" +
            "    let alpha = u.tint.a * fade;\n" +
            "    if (alpha <= 0.01) { discard; }\n" +
            "    return vec4<f32>(fogmix(tintmix(c), fogw), alpha);\n" +
            "}");

        // Textured quads (UI overlay, blits) with a minimal uniform block of their own.
        const string solidVertex =
            "struct U { mvp: mat4x4<f32>, tint: vec4<f32>, toon: vec4<f32> };\n" +
            "@group(0) @binding(0) var<uniform> u: U;\n" +
            "@group(1) @binding(0) var tex: texture_2d<f32>;\n" +
            "@group(1) @binding(1) var samp: sampler;\n" +
            "struct VOut { @builtin(position) pos: vec4<f32>, @location(0) uv: vec2<f32> };\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) uv: vec2<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = u.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.uv = uv;\n" +
            "    return o;\n" +
            "}";
        // Window blit and UI overlay: texel times tint. Its struct U declares only the first three
        // members of the scene Slot, so it reads the same ring slots.
        var solidShader = Shader(solidVertex +
            "@fragment\nfn fs_main(@location(0) uv: vec2<f32>) -> @location(0) vec4<f32> {\n" +
            "    return textureSample(tex, samp, uv) * u.tint;\n" +
            "}");

        // Pass-through vertex stage that ignores mvp: the quad's positions are already in clip
        // space.
        const string pre = "struct VOut { @builtin(position) pos: vec4<f32>, @location(0) uv: vec2<f32> };\n" +
            "@vertex\nfn vs_main(@location(0) pos: vec3<f32>, @location(1) uv: vec2<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = vec4<f32>(pos, 1.0);\n" +
            "    o.uv = uv;\n" +
            "    return o;\n" +
            "}\n";

        // Sky gradient: tint at the top, effect at the bottom.
        var quadShader = Shader(struct_ + pre +
            "@fragment\nfn fs_main(@location(0) uv: vec2<f32>) -> @location(0) vec4<f32> {\n" +
            "    return vec4<f32>(mix(u.tint.rgb, u.effect.rgb, uv.y), 1.0);\n" +
            "}");

        // Stylised finish pass over the scene colour and depth. lin maps stored depth back to
        // distance: d = 0 gives near and d = 1 gives near/(1 − (far − near)/far) = far. Around a
        // noise-drifted pen position it samples a 3x3 grid spaced line.w texels apart, finding
        // depth edges from the second difference of 1/z, creases from reconstructed view-space
        // normals and tone edges with a Sobel on luminance, weighted by line.xyz. Colour then
        // passes through saturation, contrast, optional posterising, distance fade and paper wash,
        // two diagonal hatch layers, halftone dots, inked edges, grain and a vignette set by
        // grain.z.
        const string finishSource =
            "struct S {\n" +
            "    mvp: mat4x4<f32>, size: vec4<f32>, lens: vec4<f32>, line: vec4<f32>, ink: vec4<f32>,\n" +
            "    hand: vec4<f32>, hatch: vec4<f32>, tone: vec4<f32>, paper: vec4<f32>, grain: vec4<f32>,\n" +
            "    color: vec4<f32>, fade: vec4<f32>\n" +
            "};\n" +
            "@group(0) @binding(0) var<uniform> s: S;\n" +
            "@group(1) @binding(0) var scene: texture_2d<f32>;\n" +
            "@group(1) @binding(1) var samp: sampler;\n" +
            "@group(1) @binding(2) var depth: DEPTHTEX;\n" +
            "struct VOut { @builtin(position) pos: vec4<f32>, @location(0) uv: vec2<f32> };\n" +
            "@vertex\n" +
            "fn vs_main(@location(0) pos: vec3<f32>, @location(1) uv: vec2<f32>) -> VOut {\n" +
            "    var o: VOut;\n" +
            "    o.pos = s.mvp * vec4<f32>(pos, 1.0);\n" +
            "    o.uv = uv;\n" +
            "    return o;\n" +
            "}\n" +
            "fn hash(p: vec2<f32>) -> f32 {\n" +
            "    var q = fract(vec3<f32>(p.xyx) * 0.1031);\n" +
            "    q += dot(q, q.yzx + 33.33);\n" +
            "    return fract((q.x + q.y) * q.z);\n" +
            "}\n" +
            "fn noise(p: vec2<f32>) -> f32 {\n" +
            "    let i = floor(p);\n" +
            "    let f = fract(p);\n" +
            "    let u = f * f * (3.0 - 2.0 * f);\n" +
            "    let a = hash(i);\n" +
            "    let b = hash(i + vec2<f32>(1.0, 0.0));\n" +
            "    let c = hash(i + vec2<f32>(0.0, 1.0));\n" +
            "    let d = hash(i + vec2<f32>(1.0, 1.0));\n" +
            "    return mix(mix(a, b, u.x), mix(c, d, u.x), u.y);\n" +
            "}\n" +
            "fn lum(c: vec3<f32>) -> f32 { return dot(c, vec3<f32>(0.299, 0.587, 0.114)); }\n" +
            "fn nrm(v: vec3<f32>) -> vec3<f32> {\n" +
            "    let l = dot(v, v);\n" +
            "    return select(vec3<f32>(0.0, 0.0, 1.0), v / sqrt(l), l > 1e-20);\n" +
            "}\n" +
            // textureLoad, not textureSample: depth is read per texel, unfiltered.
            "fn at(p: vec2<i32>) -> vec2<i32> { return clamp(p, vec2<i32>(0), vec2<i32>(s.size.xy) - 1); }\n" +
            "fn col(p: vec2<i32>) -> vec3<f32> { return textureLoad(scene, at(p), 0).rgb; }\n" +
            "fn dep(p: vec2<i32>) -> f32 { return textureLoad(depth, at(p), 0); }\n" +
            // Stored depth (0 near, 1 far) back to view distance.
            "fn lin(d: f32) -> f32 { return s.lens.z / max(1.0 - d * (s.lens.w - s.lens.z) / s.lens.w, 1e-6); }\n" +
            "fn view(p: vec2<i32>, z: f32) -> vec3<f32> {\n" +
            "    let uv = (vec2<f32>(p) + 0.5) / s.size.xy;\n" +
            "    return vec3<f32>((uv.x * 2.0 - 1.0) * s.lens.x * z, (1.0 - uv.y * 2.0) * s.lens.y * z, -z);\n" +
            "}\n" +
            "fn stroke(t: f32) -> f32 { return 1.0 - smoothstep(0.12, 0.3, abs(fract(t) - 0.5)); }\n" +
            "@fragment\n" +
            "fn fs_main(@location(0) uv: vec2<f32>) -> @location(0) vec4<f32> {\n" +
            // px addresses the scene grid; opx the window, for the hatch, tone and grain.
            "    let px = uv * s.size.xy;\n" +
            "    let opx = uv * s.size.zw;\n" +
            "    let here = vec2<i32>(px);\n" +
            "    var c = col(here);\n" +
            "    let l0 = lum(c);\n" +
            "    let zc = lin(dep(here));\n" +
            "\n" +
            // Hand: the edge samples drift off the texel so lines wobble.
            "    let drift = s.hand.x * (vec2<f32>(noise(px / s.hand.y), noise(px / s.hand.y + vec2<f32>(53.1, 17.7))) - 0.5) * 2.0;\n" +
            "    let pen = vec2<i32>(px + drift);\n" +
            "    let k = max(i32(round(s.line.w)), 1);\n" +
            "    var q: array<f32, 9>;\n" +
            "    var t: array<f32, 9>;\n" +
            "    var p: array<vec3<f32>, 9>;\n" +
            "    for (var j = 0; j < 3; j++) {\n" +
            "        for (var i = 0; i < 3; i++) {\n" +
            "            let o = vec2<i32>((i - 1) * k, (j - 1) * k);\n" +
            "            let n = j * 3 + i;\n" +
            "            let z = lin(dep(pen + o));\n" +
            "            q[n] = 1.0 / z;\n" +
            "            t[n] = lum(col(pen + o));\n" +
            "            p[n] = view(pen + o, z);\n" +
            "        }\n" +
            "    }\n" +
            // Depth edges: second difference of inverse depth, relative to the centre.
            "    let lap = max(max(abs(q[3] + q[5] - 2.0 * q[4]), abs(q[1] + q[7] - 2.0 * q[4])),\n" +
            "        max(abs(q[0] + q[8] - 2.0 * q[4]), abs(q[2] + q[6] - 2.0 * q[4]))) / q[4];\n" +
            "    let eDepth = smoothstep(0.02, 0.1, lap);\n" +
            // Creases: the centre normal against its four neighbours.
            "    let nC = nrm(cross(p[5] - p[3], p[7] - p[1]));\n" +
            "    let nR = nrm(cross(p[5] - p[4], p[8] - p[2]));\n" +
            "    let nL = nrm(cross(p[4] - p[3], p[6] - p[0]));\n" +
            "    let nD = nrm(cross(p[8] - p[6], p[7] - p[4]));\n" +
            "    let nU = nrm(cross(p[2] - p[0], p[4] - p[1]));\n" +
            "    let crease = 1.0 - min(min(dot(nC, nR), dot(nC, nL)), min(dot(nC, nD), dot(nC, nU)));\n" +
            "    let eCrease = smoothstep(0.25, 0.55, crease);\n" +
            "    let gx = (t[2] + 2.0 * t[5] + t[8]) - (t[0] + 2.0 * t[3] + t[6]);\n" +
            "    let gy = (t[6] + 2.0 * t[7] + t[8]) - (t[0] + 2.0 * t[1] + t[2]);\n" +
            "    let eTone = smoothstep(0.12, 0.35, length(vec2<f32>(gx, gy)));\n" +
            "    var e = clamp(s.line.x * eDepth + s.line.y * eCrease + s.line.z * eTone, 0.0, 1.0);\n" +
            "    let pressure = mix(1.0, 0.55 + 0.45 * noise(px / 7.0), min(s.hand.x, 1.0));\n" +
            "    let gap = noise(px / s.hand.w + vec2<f32>(9.2, 4.4));\n" +
            "    e *= pressure * mix(1.0, smoothstep(0.35, 0.65, gap), s.hand.z);\n" +
            "\n" +
            "    c = mix(vec3<f32>(l0), c, s.color.x);\n" +
            "    c = (c - 0.5) * s.color.y + 0.5;\n" +
            // Posterize, before the wash and the tones so the hatch tracks the bands.
            "    var lv = clamp(lum(c), 0.0, 1.0);\n" +
            "    if (s.color.z >= 2.0) {\n" +
            "        let x = lv * s.color.z;\n" +
            "        let soft = max(s.color.w, 0.01);\n" +
            "        let level = (floor(x) + smoothstep(0.5 - soft, 0.5 + soft, fract(x))) / s.color.z;\n" +
            "        c *= level / max(lv, 1e-3);\n" +
            "        lv = level;\n" +
            "    }\n" +
            "    if (s.fade.y > s.fade.x) {\n" +
            "        c = mix(c, s.paper.rgb, s.fade.z * smoothstep(s.fade.x, s.fade.y, zc));\n" +
            "    }\n" +
            "    c = mix(c, s.paper.rgb, s.paper.w);\n" +
            "    let shade = 1.0 - lv;\n" +
            "    if (s.hatch.x > 0.0) {\n" +
            "        let jitter = (noise(opx / 5.0) - 0.5) * 0.35;\n" +
            "        let pitch = max(s.hatch.y, 1.0);\n" +
            "        let h1 = stroke((opx.x + opx.y) / pitch + jitter) * smoothstep(s.hatch.z, s.hatch.z + 0.2, shade);\n" +
            "        let h2 = stroke((opx.x - opx.y) / pitch + jitter) * smoothstep(s.hatch.w, s.hatch.w + 0.2, shade);\n" +
            "        c = mix(c, s.ink.rgb, clamp(h1 + h2, 0.0, 1.0) * s.hatch.x * 0.7);\n" +
            "    }\n" +
            "    if (s.tone.x > 0.0) {\n" +
            "        let cell = max(s.tone.y, 2.0);\n" +
            "        let rp = vec2<f32>(opx.x + opx.y, opx.x - opx.y) * 0.7071;\n" +
            "        let d = length(fract(rp / cell) - 0.5);\n" +
            "        let a = smoothstep(s.tone.z, s.tone.z + 0.3, shade);\n" +
            "        let radius = 0.15 + 0.45 * a;\n" +
            "        let spot = 1.0 - smoothstep(radius - 0.08, radius + 0.02, d);\n" +
            "        c = mix(c, c * 0.5, spot * a * s.tone.x);\n" +
            "    }\n" +
            // Edges are inked last, over the hatch and tone.
            "    c = mix(c, s.ink.rgb, e * s.ink.w);\n" +
            "    if (s.grain.x > 0.0) {\n" +
            "        let scale = max(s.grain.y, 1.0);\n" +
            "        let g = noise(opx / scale) * 0.6 + noise(opx / scale * 2.7 + 11.0) * 0.4;\n" +
            "        c *= 1.0 + s.grain.x * (g - 0.5) * 2.0;\n" +
            "    }\n" +
            "    c *= 1.0 - s.grain.z * smoothstep(0.45, 1.1, length(uv - 0.5) * 1.5);\n" +
            "    return vec4<f32>(clamp(c, vec3<f32>(0.0), vec3<f32>(1.0)), 1.0);\n" +
            "}";

        // Scene pipelines all render at the scene sample count into Rgba8Unorm; each opaque
        // variant writes depth and each alpha variant only tests against it.
        _colorOpaque = Pipeline(shader, VertexKind.Color, false, DepthMode.ReadWrite, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _colorAlpha = Pipeline(shader, VertexKind.Color, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _meshOpaque = Pipeline(meshShader, VertexKind.ToonColor, false, DepthMode.ReadWrite, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _meshAlpha = Pipeline(meshShader, VertexKind.ToonColor, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _spriteTexOpaque = Pipeline(texturedMeshShader, VertexKind.ColorUv, false, DepthMode.ReadWrite, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _spriteTexAlpha = Pipeline(texturedMeshShader, VertexKind.ColorUv, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _texOpaque = Pipeline(litTexShader, VertexKind.ToonColorUv, false, DepthMode.ReadWrite, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _texAlpha = Pipeline(litTexShader, VertexKind.ToonColorUv, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _toonOpaque = Pipeline(toonMeshShader, VertexKind.ToonColor, false, DepthMode.ReadWrite, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _toonAlpha = Pipeline(toonMeshShader, VertexKind.ToonColor, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _toonTexOpaque = Pipeline(toonTexturedMeshShader, VertexKind.ToonColorUv, false, DepthMode.ReadWrite, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _toonTexAlpha = Pipeline(toonTexturedMeshShader, VertexKind.ToonColorUv, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        // Both particle pipelines blend; the additive one adds source colour scaled by alpha
        // instead of mixing it over the destination.
        _vfxAlpha = Pipeline(vfxShader, VertexKind.Rgba, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, false, null, null);
        _vfxAdd = Pipeline(vfxShader, VertexKind.Rgba, true, DepthMode.Read, _msaa, TextureFormat.Rgba8Unorm, true, null, null);

        // Three pipelines for each figure shader, one per FigurePass, chosen in DrawFigure and
        // DrawFigureDepth.
        _skinOpaque = FigurePipeline(litFigureShader, FigurePass.Opaque);
        _skinAlpha = FigurePipeline(litFigureShader, FigurePass.Alpha);
        _skinDepth = FigurePipeline(litFigureShader, FigurePass.Depth);
        _skinToonOpaque = FigurePipeline(toonFigureShader, FigurePass.Opaque);
        _skinToonAlpha = FigurePipeline(toonFigureShader, FigurePass.Alpha);
        _skinToonDepth = FigurePipeline(toonFigureShader, FigurePass.Depth);

        // The depth binding's WGSL type must match the depth texture's sample count, which is
        // fixed for this instance by _msaa.
        var finish = Shader(finishSource.Replace("DEPTHTEX", _msaa > 1 ? "texture_depth_multisampled_2d" : "texture_depth_2d"));

        // Window-size passes run single-sample without depth: the overlay blends the UI over the
        // scene, while the blit and finish replace what is below them.
        _overlay = Pipeline(solidShader, VertexKind.Uv, true, DepthMode.None, 1, TextureFormat.Rgba8Unorm, false, null, null);
        _blit = Pipeline(solidShader, VertexKind.Uv, false, DepthMode.None, 1, TextureFormat.Rgba8Unorm, false, null, null);
        // The finish pipeline replaces group 1 with the three-entry finish layout that adds the
        // depth texture.
        _finish = Pipeline(finish, VertexKind.Uv, false, DepthMode.None, 1, TextureFormat.Rgba8Unorm, false, null, _finishBgl);

        // The sky passes textured: false, so its pipeline layout has only the uniform group even
        // though its vertices carry uv.
        _skyGrad = Pipeline(quadShader, VertexKind.Uv, false, DepthMode.Sky, _msaa, TextureFormat.Rgba8Unorm, false, false, null);

        if (_surface != null)
        {
            // The surface format is only known here, after the adapter exists; the surface blit
            // pipeline is built for it.
            _surfaceFormat = _wgpu.SurfaceGetPreferredFormat(_surface, adapter);
            // An sRGB surface encodes on write, so its blit hands it linear values.
            var surfaceShader = IsSrgb(_surfaceFormat) ? Shader(solidVertex +
                "fn to_linear(c: vec3<f32>) -> vec3<f32> {\n" +
                "    let lo = c / vec3<f32>(12.92);\n" +
                "    let hi = pow((c + vec3<f32>(0.055)) / vec3<f32>(1.055), vec3<f32>(2.4));\n" +
                "    return select(lo, hi, c > vec3<f32>(0.04045));\n" +
                "}\n" +
                "@fragment\nfn fs_main(@location(0) uv: vec2<f32>) -> @location(0) vec4<f32> {\n" +
                "    let c = textureSample(tex, samp, uv) * u.tint;\n" +
                "    return vec4<f32>(to_linear(c.rgb), c.a);\n" +
                "}") : solidShader;
            // Built for the surface's own format, single-sample, without blending or depth.
            _blitSurface = Pipeline(surfaceShader, VertexKind.Uv, false, DepthMode.None, 1, _surfaceFormat, false, null, null);
            ConfigureSurface();
        }

        // Default lens: near 0.05, far 200, 65° vertical field. tan(32.5°) ≈ 0.637, so at 16:9 the
        // half-width is about 1.13.
        Lens(0.05, 200, 65.0, w / (double)h);
        // Targets are created before the ring and quad buffers; nothing is drawn until BeginFrame.
        CreateTargets();

        // One 512 KB uniform buffer; the bind group exposes only 256 bytes at offset 0, and each
        // draw's dynamic offset slides that window to its slot.
        _ubuf = NewBuffer(UCap * UStride, BufferUsage.Uniform | BufferUsage.CopyDst);
        // Size is one slot, matching the layout's minimum binding size.
        var entry = new BindGroupEntry { Binding = 0, Buffer = _ubuf, Offset = 0, Size = USize };
        _ubg = _wgpu.DeviceCreateBindGroup(_device, new BindGroupDescriptor { Layout = _uniformBgl, Entries = &entry, EntryCount = 1 });

        // Full-screen quad: two triangles of (x, y, z, u, v).
        float[] quad = [-1, -1, 0, 0, 1, 1, -1, 0, 1, 1, 1, 1, 0, 1, 0, -1, -1, 0, 0, 1, 1, 1, 0, 1, 0, -1, 1, 0, 0, 0];
        // 30 floats (6 vertices of x, y, z, u, v) for 120 bytes. The v coordinate is 1 at the
        // bottom edge and 0 at the top, so texture row 0 lands at the top of the screen.
        _quad = _wgpu.DeviceCreateBuffer(_device,
            new BufferDescriptor { Size = (ulong)(quad.Length * 4), Usage = BufferUsage.Vertex | BufferUsage.CopyDst });
        fixed (float* p = quad)
            _wgpu.QueueWriteBuffer(_queue, _quad, 0, p, (nuint)(quad.Length * 4));

        // Capacity in floats; it is multiplied by 4 for bytes and shared by DrawImmediate and
        // DrawVfx until the next submit.
        _scratchCap = 89088;
        _scratch = NewBuffer(_scratchCap * 4, BufferUsage.Vertex | BufferUsage.CopyDst);
    }

    // (Re)creates the render targets for the current size and style. Called at
    // construction and on Style/Resize changes, between frames.
    private unsafe void CreateTargets()
    {
        // Bind groups and views are released before the textures they reference; the same handles
        // are recreated below.
        if (_colorBind != null) _wgpu.BindGroupRelease(_colorBind);
        if (_colorView != null) _wgpu.TextureViewRelease(_colorView);
        if (_lowBind != null) _wgpu.BindGroupRelease(_lowBind);
        if (_lowView != null) _wgpu.TextureViewRelease(_lowView);
        // Nulled because the low-resolution target is only recreated when scaling or a style needs
        // it.
        _lowBind = null; _lowView = null;
        if (_finishBind != null) _wgpu.BindGroupRelease(_finishBind);
        if (_msColorView != null) _wgpu.TextureViewRelease(_msColorView);
        if (_depthView != null) _wgpu.TextureViewRelease(_depthView);
        if (_color != null) _wgpu.TextureRelease(_color);
        if (_low != null) _wgpu.TextureRelease(_low);
        if (_msColor != null) _wgpu.TextureRelease(_msColor);
        if (_depth != null) _wgpu.TextureRelease(_depth);
        // The readback buffer's size depends on the window size, so ReadFrame recreates it lazily
        // on its next call.
        if (_readback != null) _wgpu.BufferDestroy(_readback);   // always re-created for the new size
        _readback = null;

        // Rendered into and read back; the surface blit also samples it.
        var colorUsage = TextureUsage.RenderAttachment | TextureUsage.CopySrc;
        // Present samples the colour texture in its surface blit, so it is bindable only when a
        // surface exists.
        if (_surface != null) colorUsage |= TextureUsage.TextureBinding;

        _color = Target(_w, _h, TextureFormat.Rgba8Unorm, colorUsage, 1);
        _colorView = _wgpu.TextureCreateView(_color, null);
        // Only the surface blit uses this bind group; headless instances keep it null.
        _colorBind = _surface == null ? null : TextureBind(_colorView, _nearest);

        _low = null; _finishBind = null;
        // The scene renders into this separate scene-size texture whenever it cannot go straight
        // into the window colour: a pixel scale above 1, or a styled finish that reads it back.
        if (_scale > 1 || _style.Styled)
        {
            _low = Target(_lowW, _lowH, TextureFormat.Rgba8Unorm, TextureUsage.RenderAttachment | TextureUsage.TextureBinding, 1);
            _lowView = _wgpu.TextureCreateView(_low, null);
            _lowBind = TextureBind(_lowView, _nearest);
        }
        // With multisampling the scene pass draws into this texture and resolves into the
        // single-sample scene target.
        if (_msaa > 1)
        {
            _msColor = Target(_lowW, _lowH, TextureFormat.Rgba8Unorm, TextureUsage.RenderAttachment, _msaa);
            _msColorView = _wgpu.TextureCreateView(_msColor, null);
        }
        // Depth is scene-size at the scene sample count and bindable, so the finish pass can read
        // it.
        _depth = Target(_lowW, _lowH, TextureFormat.Depth24PlusStencil8, TextureUsage.RenderAttachment | TextureUsage.TextureBinding, _msaa);
        _depthView = _wgpu.TextureCreateView(_depth, null);

        // The finish pass reads the scene with the nearest sampler and its depth.
        if (_style.Styled)
        {
            // With a style, the finish reads _lowView, which exists because a styled style also
            // creates _low above.
            var entries = stackalloc BindGroupEntry[3];
            entries[0] = new BindGroupEntry { Binding = 0, TextureView = _lowView };
            entries[1] = new BindGroupEntry { Binding = 1, Sampler = _nearest };
            // A combined depth-stencil texture must be viewed through its depth aspect alone
            // before it can bind as a depth texture in the finish layout.
            var depthDesc = new TextureViewDescriptor
            {
                Format = TextureFormat.Depth24PlusStencil8, Dimension = TextureViewDimension.Dimension2D,
                BaseMipLevel = 0, MipLevelCount = 1, BaseArrayLayer = 0, ArrayLayerCount = 1,
                Aspect = TextureAspect.DepthOnly
            };
            var depthRead = _wgpu.TextureCreateView(_depth, &depthDesc);
            entries[2] = new BindGroupEntry { Binding = 2, TextureView = depthRead };
            // This bind group holds the views for the finish draw recorded in EndScene.
            _finishBind = _wgpu.DeviceCreateBindGroup(_device,
                new BindGroupDescriptor { Layout = _finishBgl, Entries = entries, EntryCount = 3 });
            // The bind group keeps its own reference to the depth-only view.
            _wgpu.TextureViewRelease(depthRead);
        }
    }

    /// <summary>
    /// Assigning a style that compares unequal with == rebuilds every target, since styling changes
    /// whether a low-resolution target and a finish bind group exist.
    /// </summary>
    public RenderStyle Style
    {
        get => _style;
        set
        {
            if (_style == value) return;
            _style = value;
            CreateTargets();
        }
    }

    // Camera half-tangents for the finish pass's view-space reconstruction.
    public void Lens(double near, double far, double fovDeg, double aspect)
    {
        // fovDeg·π/360 is half the field of view in radians; for 65° that is 32.5°, whose tangent
        // is about 0.637.
        var t = Math.Tan(fovDeg * Math.PI / 360.0);
        _lens = new Vector4((float)(t * aspect), (float)t, (float)near, (float)far);
    }

    /// <summary>
    /// The surface always matches the window size; Fifo presents in step with the display refresh.
    /// </summary>
    private unsafe void ConfigureSurface()
    {
        var cfg = new SurfaceConfiguration
        {
            Device = _device, Format = _surfaceFormat,
            Usage = TextureUsage.RenderAttachment, Width = (uint)_w, Height = (uint)_h,
            PresentMode = PresentMode.Fifo, AlphaMode = CompositeAlphaMode.Auto
        };
        _wgpu.SurfaceConfigure(_surface, cfg);
    }

    /// <summary>
    /// Zero or negative sizes, as from a minimised window, and unchanged sizes return without
    /// touching the targets.
    /// </summary>
    public unsafe void Resize(int w, int h)
    {
        if (w < 1 || h < 1 || (w == _w && h == _h)) return;
        _w = w; _h = h;
        // The scene size is recomputed from the same pixel scale before the targets are rebuilt.
        var view = PixelViewport.From(w, h, _scale);
        _lowW = view.W; _lowH = view.H;
        CreateTargets();
        if (_surface != null) ConfigureSurface();
    }

    private unsafe Sampler* MakeSampler(FilterMode filter, AddressMode address,
        MipmapFilterMode mip = MipmapFilterMode.Nearest)
    {
        // Both min and mag use the same filter; only the repeat sampler filters between mip
        // levels.
        var desc = new SamplerDescriptor
        {
            MagFilter = filter, MinFilter = filter, MipmapFilter = mip,
            AddressModeU = address, AddressModeV = address, AddressModeW = address,
            // Mipmapped samplers filter anisotropically.
            MaxAnisotropy = (ushort)(mip == MipmapFilterMode.Linear ? 8 : 1)
        };
        return _wgpu.DeviceCreateSampler(_device, in desc);
    }

    private unsafe ShaderModule* Shader(string wgsl)
    {
        // The WGSL is passed as a null-terminated UTF-8 C string, pinned only for the creation
        // call.
        fixed (byte* code = Encoding.UTF8.GetBytes(wgsl + "\0"))
        {
            // The WGSL source is supplied as a chained struct hung from the module descriptor's
            // NextInChain.
            var source = new ShaderModuleWGSLDescriptor
            {
                Chain = new ChainedStruct { SType = SType.ShaderModuleWgslDescriptor },
                Code = code
            };
            return _wgpu.DeviceCreateShaderModule(_device, new ShaderModuleDescriptor { NextInChain = (ChainedStruct*)(&source) });
        }
    }

    // A scene or window pipeline. Group 0 is the uniform ring; group 1 is a texture for the
    // kinds that carry uv, unless textured says otherwise, and group1 replaces its layout.
    private unsafe RenderPipeline* Pipeline(ShaderModule* shader, VertexKind kind, bool blend, DepthMode depth, int samples,
        TextureFormat format, bool additive, bool? textured, BindGroupLayout* group1)
    {
        // Floats per attribute, in shader location order, position first. The strides are the
        // vertex sizes the draws use: 6, 7, 8, 9, 11 and the quad's 5 floats.
        int[] sizes = kind switch
        {
            VertexKind.Color => [3, 3],
            VertexKind.Rgba => [3, 4],
            VertexKind.ColorUv => [3, 3, 2],
            VertexKind.ToonColor => [3, 3, 3],
            VertexKind.ToonColorUv => [3, 3, 3, 2],
            _ => [3, 2]
        };
        var attributes = stackalloc VertexAttribute[sizes.Length];
        var floats = 0;
        for (var i = 0; i < sizes.Length; i++)
        {
            attributes[i] = new VertexAttribute
            {
                Format = sizes[i] == 2 ? VertexFormat.Float32x2 : sizes[i] == 3 ? VertexFormat.Float32x3 : VertexFormat.Float32x4,
                Offset = (ulong)(floats * 4), ShaderLocation = (uint)i
            };
            floats += sizes[i];
        }
        var buffer = new VertexBufferLayout
        {
            ArrayStride = (ulong)(floats * 4), StepMode = VertexStepMode.Vertex,
            AttributeCount = (nuint)sizes.Length, Attributes = attributes
        };
        var groups = stackalloc BindGroupLayout*[2];
        groups[0] = _uniformBgl;
        // Group 1 is the caller's layout when given, otherwise the common texture layout.
        groups[1] = group1 != null ? group1 : _textureBgl;
        // The sky quad carries uv but samples nothing, so it passes textured: false.
        var sampled = group1 != null || (textured ?? kind is VertexKind.ColorUv or VertexKind.ToonColorUv or VertexKind.Uv);
        // The sky is drawn first over the cleared depth and must neither be hidden nor hide.
        var state = DepthState(depth == DepthMode.ReadWrite, depth == DepthMode.Sky ? CompareFunction.Always : CompareFunction.LessEqual);
        // The group count is 1 for unsampled kinds, and DepthMode.None passes no depth state, so
        // the pipeline has no depth attachment.
        return Build(shader, &buffer, 1, groups, sampled ? 2 : 1, blend, additive, ColorWriteMask.All,
            depth == DepthMode.None ? null : &state, samples, format);
    }

    // Skinned figures read Dyn (position, normal: 24 bytes a vertex) and Stat (colour, four
    // ushort joints, four weights, height, uv: 48 bytes), with the bone palette as group 1 and
    // the part's texture as group 2. The depth pass writes depth only; the alpha pass blends
    // over it and tests LessEqual, so the surfaces it wrote still pass.
    private unsafe RenderPipeline* FigurePipeline(ShaderModule* shader, FigurePass pass)
    {
        // Buffer slot 0 holds the 24-byte Dyn vertex: position at 0 and normal at 12.
        var dyn = stackalloc VertexAttribute[2];
        dyn[0] = new VertexAttribute { Format = VertexFormat.Float32x3, Offset = 0, ShaderLocation = 0 };
        dyn[1] = new VertexAttribute { Format = VertexFormat.Float32x3, Offset = 12, ShaderLocation = 1 };
        // Buffer slot 1 holds the 48-byte Stat vertex: colour at 0, four 16-bit joint indices at
        // 12, four weights at 20, height at 36 and uv at 40.
        var stat = stackalloc VertexAttribute[5];
        stat[0] = new VertexAttribute { Format = VertexFormat.Float32x3, Offset = 0, ShaderLocation = 2 };
        stat[1] = new VertexAttribute { Format = VertexFormat.Uint16x4, Offset = 12, ShaderLocation = 3 };
        stat[2] = new VertexAttribute { Format = VertexFormat.Float32x4, Offset = 20, ShaderLocation = 4 };
        stat[3] = new VertexAttribute { Format = VertexFormat.Float32, Offset = 36, ShaderLocation = 5 };
        stat[4] = new VertexAttribute { Format = VertexFormat.Float32x2, Offset = 40, ShaderLocation = 6 };
        var buffers = stackalloc VertexBufferLayout[2];
        buffers[0] = new VertexBufferLayout { ArrayStride = 24, StepMode = VertexStepMode.Vertex, AttributeCount = 2, Attributes = dyn };
        buffers[1] = new VertexBufferLayout { ArrayStride = 48, StepMode = VertexStepMode.Vertex, AttributeCount = 5, Attributes = stat };
        var groups = stackalloc BindGroupLayout*[3];
        groups[0] = _uniformBgl;
        groups[1] = _paletteBgl;
        groups[2] = _textureBgl;
        // Opaque and depth-only passes write depth; the alpha pass only tests against it.
        var state = DepthState(pass != FigurePass.Alpha, CompareFunction.LessEqual);
        // Only the alpha pass blends, and the depth-only pass masks out every colour channel.
        return Build(shader, buffers, 2, groups, 3, pass == FigurePass.Alpha, false,
            pass == FigurePass.Depth ? ColorWriteMask.None : ColorWriteMask.All, &state, _msaa, TextureFormat.Rgba8Unorm);
    }

    // Every depth attachment is Depth24PlusStencil8; the stencil is never used.
    private static DepthStencilState DepthState(bool write, CompareFunction compare)
    {
        // Stencil tests always pass and keep their values, so the stencil bits are inert.
        var keep = new StencilFaceState { Compare = CompareFunction.Always, FailOp = StencilOperation.Keep, DepthFailOp = StencilOperation.Keep, PassOp = StencilOperation.Keep };
        return new DepthStencilState
        {
            Format = TextureFormat.Depth24PlusStencil8, DepthWriteEnabled = write, DepthCompare = compare,
            StencilFront = keep, StencilBack = keep
        };
    }

    // Shared by Pipeline and FigurePipeline: entry points vs_main and fs_main, triangle lists
    // with no culling (the shaders darken back faces themselves) and one colour target.
    private unsafe RenderPipeline* Build(ShaderModule* shader, VertexBufferLayout* buffers, int bufferCount,
        BindGroupLayout** groups, int groupCount, bool blend, bool additive, ColorWriteMask mask,
        DepthStencilState* depth, int samples, TextureFormat format)
    {
        // Each pipeline gets its own pipeline layout built from the given group layouts.
        var layout = _wgpu.DeviceCreatePipelineLayout(_device,
            new PipelineLayoutDescriptor { BindGroupLayouts = groups, BindGroupLayoutCount = (nuint)groupCount });
        // Alpha over, or additive colour. Alpha accumulates the same way in both, so an opaque
        // target stays opaque.
        var blendState = new BlendState
        {
            Color = new BlendComponent
            {
                Operation = BlendOperation.Add, SrcFactor = BlendFactor.SrcAlpha,
                DstFactor = additive ? BlendFactor.One : BlendFactor.OneMinusSrcAlpha
            },
            Alpha = new BlendComponent { Operation = BlendOperation.Add, SrcFactor = BlendFactor.One, DstFactor = BlendFactor.OneMinusSrcAlpha }
        };
        // A null blend state writes the fragment straight over the target.
        var target = new ColorTargetState { Format = format, Blend = blend ? &blendState : null, WriteMask = mask };
        // The entry-point names are UTF-8 literals with explicit terminators, pinned while the
        // pipeline is created.
        fixed (byte* vs = "vs_main\0"u8, fs = "fs_main\0"u8)
        {
            var fragment = new FragmentState { Module = shader, EntryPoint = fs, TargetCount = 1, Targets = &target };
            return _wgpu.DeviceCreateRenderPipeline(_device, new RenderPipelineDescriptor
            {
                Layout = layout,
                Vertex = new VertexState { Module = shader, EntryPoint = vs, BufferCount = (nuint)bufferCount, Buffers = buffers },
                Primitive = new PrimitiveState { Topology = PrimitiveTopology.TriangleList, FrontFace = FrontFace.Ccw, CullMode = CullMode.None },
                DepthStencil = depth,
                Multisample = new MultisampleState { Count = (uint)samples, Mask = uint.MaxValue },
                Fragment = &fragment
            });
        }
    }

    /// <summary>
    /// Creates a 2D texture of the given size, usage, sample count and mip count; the default of
    /// one mip suits attachments.
    /// </summary>
    private unsafe Texture* Target(int w, int h, TextureFormat format, TextureUsage usage, int samples, int mips = 1) => _wgpu.DeviceCreateTexture(_device, new TextureDescriptor
    {
        Size = new Extent3D((uint)w, (uint)h, 1),
        Format = format,
        Dimension = TextureDimension.Dimension2D,
        Usage = usage,
        MipLevelCount = (uint)mips,
        SampleCount = (uint)samples
    });

    /// <summary>
    /// Pairs a view with a sampler under the common texture layout, at bindings 0 and 1.
    /// </summary>
    private unsafe BindGroup* TextureBind(TextureView* view, Sampler* sampler)
    {
        var entries = stackalloc BindGroupEntry[2];
        entries[0] = new BindGroupEntry { Binding = 0, TextureView = view };
        entries[1] = new BindGroupEntry { Binding = 1, Sampler = sampler };
        return _wgpu.DeviceCreateBindGroup(_device, new BindGroupDescriptor { Layout = _textureBgl, Entries = entries, EntryCount = 2 });
    }

    private unsafe Buffer* NewBuffer(int bytes, BufferUsage usage) =>
        _wgpu.DeviceCreateBuffer(_device, new BufferDescriptor { Size = (ulong)bytes, Usage = usage });

    /// <summary>
    /// textured selects an 11-float stride and otherwise 9, so the data must follow the ToonColorUv
    /// or ToonColor layout; the buffer is sized exactly to the input.
    /// </summary>
    public unsafe Mesh NewMesh(float[] cpu, bool textured = false, int bands = 0, MaterialLook? material = null)
    {
        var mesh = new Mesh
        {
            Buf = NewBuffer(cpu.Length * 4, BufferUsage.Vertex | BufferUsage.CopyDst),
            Floats = cpu.Length, Cap = cpu.Length, Stride = textured ? 11 : 9, Bands = bands,
            Material = material ?? MaterialLook.Default
        };
        // The upload goes through the queue, so it is ordered before any later submit.
        fixed (float* p = cpu)
            _wgpu.QueueWriteBuffer(_queue, mesh.Buf, 0, p, (nuint)(cpu.Length * 4));
        return mesh;
    }

    /// <summary>
    /// A larger array replaces the buffer with one sized exactly to the new data; an equal or
    /// smaller one is written over the start of the existing buffer.
    /// </summary>
    public unsafe void UpdateMesh(Mesh m, float[] cpu)
    {
        // The buffer only grows; smaller updates reuse it.
        if (cpu.Length > m.Cap)
        {
            // The old buffer is destroyed before its replacement is created.
            _wgpu.BufferDestroy(m.Buf);
            m.Buf = NewBuffer(cpu.Length * 4, BufferUsage.Vertex | BufferUsage.CopyDst);
            m.Cap = cpu.Length;
        }
        // Shrinking lowers Floats, so Verts and the bound range drop to the new size even though
        // the buffer keeps its capacity.
        m.Floats = cpu.Length;
        fixed (float* p = cpu)
            _wgpu.QueueWriteBuffer(_queue, m.Buf, 0, p, (nuint)(cpu.Length * 4));
    }

    /// <summary>
    /// Releases the vertex buffer only.
    /// </summary>
    public unsafe void DropMesh(Mesh m) => _wgpu.BufferDestroy(m.Buf);

    // Skinned figures: posed on the GPU from a uniform bone palette (5 vec4 rows per bone).

    public unsafe Figure NewFigure(FigureData figure, System.Collections.Generic.IReadOnlyList<IGpuTex?> textures)
    {
        // Buffer sizes follow the element types: Dyn and the palette are float arrays, Static is
        // raw bytes and Index holds 32-bit indices.
        var f = new Figure
        {
            Dyn = NewBuffer(figure.Dyn.Length * 4, BufferUsage.Vertex | BufferUsage.CopyDst),
            Stat = NewBuffer(figure.Static.Length, BufferUsage.Vertex | BufferUsage.CopyDst),
            Idx = NewBuffer(figure.Index.Length * 4, BufferUsage.Index | BufferUsage.CopyDst),
            Pal = NewBuffer(figure.Palette.Length * 4, BufferUsage.Uniform | BufferUsage.CopyDst),
            Verts = figure.Verts, Indices = figure.Index.Length, Bands = figure.Bands
        };

        // Textures pair with parts by index; missing entries and entries that are not this
        // renderer's Tex become null and draw with the white texture.
        var parts = new System.Collections.Generic.List<(int, int, Tex?)>();
        for (var i = 0; i < figure.Parts.Count; i++)
            parts.Add((figure.Parts[i].First, figure.Parts[i].Count,
                i < textures.Count ? textures[i] as Tex : null));
        // A figure without parts becomes one part covering every index, textured with the first
        // entry if any.
        if (parts.Count == 0) parts.Add((0, f.Indices, textures.Count > 0 ? textures[0] as Tex : null));
        f.Parts = parts.ToArray();

        // The binding spans the whole palette, which must reach the layout's minimum of 12864
        // bytes (3216 floats).
        var entry = new BindGroupEntry { Binding = 0, Buffer = f.Pal, Offset = 0, Size = (ulong)(figure.Palette.Length * 4) };
        f.PalBind = _wgpu.DeviceCreateBindGroup(_device, new BindGroupDescriptor
        {
            Layout = _paletteBgl, Entries = &entry, EntryCount = 1
        });

        fixed (float* p = figure.Dyn)
            _wgpu.QueueWriteBuffer(_queue, f.Dyn, 0, p, (nuint)(figure.Dyn.Length * 4));
        // Static is a byte array, so its length is already in bytes.
        fixed (byte* p = figure.Static)    // byte[] != float[]: uploads through the byte span
            _wgpu.QueueWriteBuffer(_queue, f.Stat, 0, p, (nuint)figure.Static.Length);
        fixed (uint* p = figure.Index)
            _wgpu.QueueWriteBuffer(_queue, f.Idx, 0, p, (nuint)(figure.Index.Length * 4));
        // The palette upload goes through the same path later updates use.
        UpdateFigurePalette(f, figure.Palette);
        return f;
    }

    /// <summary>
    /// Writes from offset 0, so the palette may not be longer than the one the figure was created
    /// with.
    /// </summary>
    public unsafe void UpdateFigurePalette(Figure f, float[] palette)
    {
        fixed (float* p = palette)
            _wgpu.QueueWriteBuffer(_queue, f.Pal, 0, p, (nuint)(palette.Length * 4));
    }

    /// <summary>
    /// Uploads only the first verts·6 floats (position and normal), so a partial update may cover
    /// the leading vertices.
    /// </summary>
    public unsafe void UpdateFigureDyn(Figure f, float[] dyn, int verts)
    {
        fixed (float* p = dyn)
            _wgpu.QueueWriteBuffer(_queue, f.Dyn, 0, p, (nuint)(verts * 6 * 4));
    }

    /// <summary>
    /// Writes depth for every index of the figure without colour, so a later alpha DrawFigure with
    /// the same transform shows only the figure's nearest surfaces.
    /// </summary>
    public unsafe void DrawFigureDepth(Figure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light)
    {
        // Back-face darkening is off here because colour is not written.
        var off = FigureSlot(in mvp, alpha, effect, f.Bands, false, light);
        _wgpu.RenderPassEncoderSetPipeline(_pass, f.Toon ? _skinToonDepth : _skinDepth);
        BindFigure(f, off);
        DrawParts(f, 0, f.Indices);
    }

    public unsafe void DrawFigure(Figure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light,
        bool dark = false, int first = 0, int count = -1)
    {
        // For example alpha 1 with opacity 0.5 gives 0.5 and the alpha pipeline; any bottom fade
        // also forces it, because fading fragments are discarded or blended.
        var translucent = alpha * effect.Opacity < 0.999f || effect.FadeBottom > 0f;  // FadeBottom fragment-discards
        var off = FigureSlot(in mvp, alpha, effect, f.Bands, dark, light);
        var pipeline = f.Toon
            ? (translucent ? _skinToonAlpha : _skinToonOpaque)
            : (translucent ? _skinAlpha : _skinOpaque);
        _wgpu.RenderPassEncoderSetPipeline(_pass, pipeline);
        BindFigure(f, off);
        // A negative count draws from first to the figure's last index.
        DrawParts(f, first, count < 0 ? f.Indices - first : count);
    }

    /// <summary>
    /// Draws the index range [first, first+count) clipped against each part. With parts (0, 300)
    /// and (300, 300), first 250 and count 100 draws indices 250–299 with the first part's texture
    /// and 300–349 with the second's.
    /// </summary>
    private unsafe void DrawParts(Figure f, int first, int count)
    {
        var end = first + count;
        foreach (var (start, span, tex) in f.Parts)
        {
            var from = Math.Max(first, start);
            var to = Math.Min(end, start + span);
            if (to <= from) continue;
            // Group 2 is set for each part so every part samples its own texture.
            _wgpu.RenderPassEncoderSetBindGroup(_pass, 2, (tex ?? _white).Bind, 0, null);
            // The clipped range becomes firstIndex and indexCount with base vertex 0, since
            // indices address the whole figure.
            _wgpu.RenderPassEncoderDrawIndexed(_pass, (uint)(to - from), 1, (uint)from, 0, 0);
        }
    }

    /// <summary>
    /// Packs a figure draw: tint is the effect colour with alpha·opacity as alpha, effect carries
    /// tint strength and bottom fade, dark sets the back-face darkening flag, and the material is
    /// the default.
    /// </summary>
    private uint FigureSlot(in Matrix4x4 mvp, float alpha, AppearanceEffect effect, int bands, bool dark, FigureLight light)
    {
        var tint = new Vector4(effect.Tint, alpha * effect.Opacity);
        return PushSlot(in mvp, in tint, bands, dark,
            new Vector4(effect.TintStrength, effect.FadeBottom, 0, 0), MaterialLook.Default, light);
    }

    private unsafe void BindFigure(Figure f, uint off)
    {
        // The slot offset is bound as the uniform ring's single dynamic offset.
        _wgpu.RenderPassEncoderSetBindGroup(_pass, 0, _ubg, 1, &off);
        _wgpu.RenderPassEncoderSetBindGroup(_pass, 1, f.PalBind, 0, null);
        // Vertex ranges are derived from Verts: 24 bytes per Dyn vertex and 48 per Stat vertex.
        _wgpu.RenderPassEncoderSetVertexBuffer(_pass, 0, f.Dyn, 0, (ulong)(f.Verts * 6 * 4));
        _wgpu.RenderPassEncoderSetVertexBuffer(_pass, 1, f.Stat, 0, (ulong)(f.Verts * 48));
        // Indices are 32-bit, 4 bytes each.
        _wgpu.RenderPassEncoderSetIndexBuffer(_pass, f.Idx, IndexFormat.Uint32, 0, (ulong)(f.Indices * 4));
    }

    /// <summary>
    /// Destroys the figure's four buffers; it is unusable afterwards.
    /// </summary>
    public unsafe void DropFigure(Figure f)
    {
        _wgpu.BufferDestroy(f.Dyn);
        _wgpu.BufferDestroy(f.Stat);
        _wgpu.BufferDestroy(f.Idx);
        _wgpu.BufferDestroy(f.Pal);
    }

    /// <summary>
    /// Wrapping textures always get the linear repeat sampler; clamped ones get linear or nearest
    /// filtering as requested.
    /// </summary>
    private unsafe Sampler* TextureSampler(bool wrap, bool linear)
        => !wrap ? (linear ? _linearClamp : _nearest) : _linear;

    public unsafe Tex NewTexture(byte[] rgba, int w, int h, bool wrap, bool renderTarget = false,
        bool linear = false)
    {
        // Only wrapping textures that are not render targets get mipmaps, and Realloc reads
        // Mipmapped to size the chain.
        var t = new Tex { Samp = TextureSampler(wrap, linear), RenderTarget = renderTarget,
            Linear = linear, Mipmapped = wrap && !renderTarget };
        // Realloc creates the texture with all its mip levels before Upload fills them.
        Realloc(t, w, h);
        Upload(t, rgba, w, h);
        return t;
    }

    public unsafe void UpdateTexture(Tex t, byte[] rgba, int w, int h, bool? wrap = null)
    {
        // A changed wrap mode swaps the sampler and rebuilds the texture.
        var next = wrap is null ? t.Samp : TextureSampler(wrap.Value, t.Linear);
        var swap = t.Samp != next;
        // Mipmapping is re-derived only when the sampler changes, since that is the only time wrap
        // can have altered it.
        if (swap) { t.Samp = next; t.Mipmapped = wrap.GetValueOrDefault() && !t.RenderTarget; }
        // Unchanged sampler and size reuse the texture, and Upload overwrites every level in
        // place.
        if (swap || t.W != w || t.H != h) Realloc(t, w, h);
        Upload(t, rgba, w, h);
    }

    /// <summary>
    /// Releases any render-target attachments and then the colour texture.
    /// </summary>
    public unsafe void DropTexture(Tex t)
    {
        DropTarget(t);
        _wgpu.TextureRelease(t.T);
    }

    // Shared realloc for construction and UpdateTexture: colour + bind group; a render
    // target's attachments are dropped and re-created on demand.
    private unsafe void Realloc(Tex t, int w, int h)
    {
        // Attachments are dropped because their size follows the texture's; EnsureTarget recreates
        // them on next use.
        DropTarget(t);
        if (t.T != null) _wgpu.TextureRelease(t.T);
        var usage = TextureUsage.CopyDst | TextureUsage.TextureBinding;
        if (t.RenderTarget) usage |= TextureUsage.RenderAttachment;
        // The mip count is fixed at allocation, so Upload must supply data sized for the new w and
        // h.
        t.Mips = t.Mipmapped ? MipCount(w, h) : 1;
        t.T = Target(w, h, TextureFormat.Rgba8Unorm, usage, 1, t.Mips);
        t.View = _wgpu.TextureCreateView(t.T, null);
        // A fresh bind group is created for the new view with the texture's current sampler.
        t.Bind = TextureBind(t.View, t.Samp);
        t.W = w; t.H = h;
    }

    private unsafe void DropTarget(Tex t)
    {
        if (t.Ms != null) _wgpu.TextureRelease(t.Ms);
        if (t.Depth != null) _wgpu.TextureRelease(t.Depth);
        // Nulling the fields is what makes EnsureTarget recreate the attachments.
        t.Ms = null; t.MsView = null; t.Depth = null; t.DepthView = null;
    }

    // A render target's multisampled colour and depth are created on first use with the
    // scene's sample count and the target's size.
    private unsafe void EnsureTarget(Tex t)
    {
        // Drawing into a texture created without renderTarget is rejected; an existing depth
        // attachment means the target is ready.
        if (!t.RenderTarget) throw new InvalidOperationException("texture is not a render target");
        if (t.Depth != null) return;
        if (_msaa > 1)
        {
            t.Ms = Target(t.W, t.H, TextureFormat.Rgba8Unorm,
                TextureUsage.RenderAttachment, _msaa);
            t.MsView = _wgpu.TextureCreateView(t.Ms, null);
        }
        // This depth is not bindable, unlike the scene depth, because only the window scene's
        // depth feeds the finish pass.
        t.Depth = Target(t.W, t.H, TextureFormat.Depth24PlusStencil8,
            TextureUsage.RenderAttachment, _msaa);
        t.DepthView = _wgpu.TextureCreateView(t.Depth, null);
    }

    /// <summary>
    /// Uploads level 0 from the caller's bytes and then each smaller level from the previous one,
    /// so a 5x3 texture with 3 levels uploads 5x3, 2x1 and 1x1.
    /// </summary>
    private unsafe void Upload(Tex t, byte[] rgba, int w, int h)
    {
        var src = rgba;
        var mw = w;
        var mh = h;
        for (var level = 0; level < t.Mips; level++)
        {
            // Rows are tightly packed at width·4 bytes; queue texture writes do not need the
            // 256-byte row alignment that buffer copies do.
            fixed (byte* p = src)
                _wgpu.QueueWriteTexture(_queue,
                    new ImageCopyTexture { Texture = t.T, MipLevel = (uint)level, Aspect = TextureAspect.All },
                    p, (nuint)(mw * mh * 4),
                    new TextureDataLayout { Offset = 0, BytesPerRow = (uint)(mw * 4), RowsPerImage = (uint)mh },
                    new Extent3D((uint)mw, (uint)mh, 1));
            // The next level is computed only while a level remains to upload.
            if (level + 1 < t.Mips) src = Mip(src, mw, mh, out mw, out mh);
        }
    }

    /// <summary>
    /// One level per halving of the larger side plus the base: a 256x128 texture gets 1 + 8 = 9
    /// levels.
    /// </summary>
    private static int MipCount(int w, int h)
        => 1 + (int)MathF.Floor(MathF.Log2(Math.Max(w, h)));

    // 2x2 box filter, averaged in linear light.
    private static byte[] Mip(byte[] src, int w, int h, out int nw, out int nh)
    {
        // Each side halves and rounds down but never below 1, so 1x4 becomes 1x2.
        nw = Math.Max(1, w / 2);
        nh = Math.Max(1, h / 2);
        var dst = new byte[nw * nh * 4];
        for (var y = 0; y < nh; y++)
            for (var x = 0; x < nw; x++)
            {
                // n counts the source texels that exist; with a 1-wide source only two of the four
                // are in range, and the top-left one always is, so n is at least 1.
                var n = 0;
                var col = Vector3.Zero;
                var alpha = 0f;
                for (var dy = 0; dy < 2; dy++)
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var sx = x * 2 + dx;
                        var sy = y * 2 + dy;
                        if (sx >= w || sy >= h) continue;
                        var i = (sy * w + sx) * 4;
                        col += RenderColor.Linear(new Vector3(src[i], src[i + 1], src[i + 2]) / 255f);
                        // Alpha is averaged directly, without the linear conversion the colour
                        // gets.
                        alpha += src[i + 3] / 255f;
                        n++;
                    }
                var enc = RenderColor.Srgb(col / n) * 255f;
                var o = (y * nw + x) * 4;
                // Each channel is re-encoded, rounded and clamped back to a byte.
                dst[o] = (byte)Math.Clamp(MathF.Round(enc.X), 0f, 255f);
                dst[o + 1] = (byte)Math.Clamp(MathF.Round(enc.Y), 0f, 255f);
                dst[o + 2] = (byte)Math.Clamp(MathF.Round(enc.Z), 0f, 255f);
                dst[o + 3] = (byte)Math.Clamp(MathF.Round(alpha / n * 255f), 0f, 255f);
            }
        return dst;
    }

    /// <summary>
    /// The first call creates the UI texture with clamped nearest sampling; later calls update it
    /// and reallocate only when the size changes.
    /// </summary>
    public void UploadUi(byte[] pixels, int w, int h)
    {
        if (_ui == null) _ui = NewTexture(pixels, w, h, false);
        else UpdateTexture(_ui, pixels, w, h);
    }

    /// <summary>
    /// Fills a ring slot for the finish pass: sizes are (scene w, h, window w, h), the lens comes
    /// from Lens, and the rest copy the current style's vectors.
    /// </summary>
    private uint PushFinish()
    {
        // The ring holds UCap slots per submit; one more draw before a submit throws.
        if (_ucount >= UCap) throw new InvalidOperationException($"wgpu: uniform ring exhausted ({UCap} draws)");
        var slot = new FinishSlot { Mvp = Matrix4x4.Identity, Size = new(_lowW, _lowH, _w, _h), Lens = _lens,
            Line = _style.Line, Ink = _style.Ink, Hand = _style.Hand, Hatch = _style.Hatch, Tone = _style.Tone,
            Paper = _style.Paper, Grain = _style.Grain, Color = _style.Color, Fade = _style.Fade };
        MemoryMarshal.Write(_ustage.AsSpan(_ucount * UStride, USize), in slot);
        // The offset is the slot's byte position, 256 times its index; the third slot of a frame
        // is at 512.
        return (uint)(UStride * _ucount++);
    }

    /// <summary>
    /// Packs one scene draw's uniforms into the next ring slot and returns its byte offset for the
    /// dynamic bind. bands reaches toon.x and figure sets toon.y, the back-face darkening flag.
    /// </summary>
    private uint PushSlot(in Matrix4x4 mvp, in Vector4 tint, float bands = 0, bool figure = false,
        Vector4 effect = default, MaterialLook? material = null, FigureLight? local = null)
    {
        if (_ucount >= UCap) throw new InvalidOperationException($"wgpu: uniform ring exhausted ({UCap} draws)");
        var m = material ?? MaterialLook.Default;
        var l = local ?? FigureLight.None;
        // Fog comes from the atmosphere stored by BeginScene and the light vectors from Lighting
        // as they are at this call, so changes mid-frame affect only later draws.
        var slot = new Slot
        {
            Mvp = mvp, Tint = tint,
            Toon = new Vector4(bands, figure ? 1 : 0, _atm.FogNear, _atm.FogFar),
            Effect = effect,
            Fog = new Vector4(_atm.FogColor, 1),
            Material = new Vector4(m.Roughness, m.Metallic, m.Unlit ? 1 : 0, 0), Emissive = new Vector4(m.Emissive, 0),
            LocalColor = new Vector4(l.Color, 0), LocalDir = new Vector4(l.Direction, 0),
            Sky = new Vector4(Lighting.Sky, 0), Sun = new Vector4(Lighting.Sun, 0),
            Dir = new Vector4(Lighting.Dir, 0), Ground = new Vector4(Lighting.Ground, 0)
        };
        // Only the 256 bytes of this slot are written; Submit uploads all slots used so far at
        // once.
        MemoryMarshal.Write(_ustage.AsSpan(_ucount * UStride, USize), in slot);
        return (uint)(UStride * _ucount++);
    }

    // The backdrop: a full-screen quad graded from the atmosphere's sky top to bottom.
    private unsafe void DrawSky()
    {
        // Without a gradient the clear colour from BeginScene already is the sky.
        if (!_atm.Gradient) return;
        // The sky top goes in tint and the bottom in effect; the quad shader mixes them by v,
        // which is 0 at the top.
        var slot = PushSlot(Matrix4x4.Identity, new Vector4(_atm.SkyTop, 1), 0, false,
            new Vector4(_atm.SkyBottom, 1));
        _wgpu.RenderPassEncoderSetPipeline(_pass, _skyGrad);
        _wgpu.RenderPassEncoderSetBindGroup(_pass, 0, _ubg, 1, &slot);
        _wgpu.RenderPassEncoderSetVertexBuffer(_pass, 0, _quad, 0, 6 * 5 * 4);
        // Six vertices, the quad's two triangles.
        _wgpu.RenderPassEncoderDraw(_pass, 6, 1, 0, 0);
    }

    // Opens the frame: a new encoder and the scene pass into the scene-size target (_low when
    // upscaled or styled, else the window colour), drawn multisampled and resolved into it when
    // msaa > 1. EndScene closes it.
    public unsafe void BeginFrame(in Atmosphere atm)
    {
        // The scene pass targets the scene-size texture when one exists, otherwise the window
        // colour directly.
        var target = _low != null ? _lowView : _colorView;
        // With multisampling the pass draws into the multisampled colour and resolves into the
        // target; otherwise it draws straight into the target.
        BeginScene(_msaa > 1 ? _msColorView : target, _msaa > 1 ? target : null, _depthView, in atm);
    }

    // The same scene pass into a render target texture, with its own attachments. EndTarget
    // closes and submits it.
    public unsafe void BeginTarget(Tex target, in Atmosphere atm)
    {
        // The target's attachments are created on first use, and the pass uses them in place of
        // the window scene's.
        EnsureTarget(target);
        BeginScene(_msaa > 1 ? target.MsView : target.View, _msaa > 1 ? target.View : null, target.DepthView, in atm);
    }

    private unsafe void BeginScene(TextureView* view, TextureView* resolve, TextureView* depth, in Atmosphere atm)
    {
        // The atmosphere is kept for the fog values PushSlot writes and for DrawSky.
        _atm = atm;
        // Each submit uploads the ring from slot 0, so every encoder fills it afresh.
        _ucount = 0;
        // A new encoder per scene pass; the one before it must already have been submitted.
        _encoder = _wgpu.DeviceCreateCommandEncoder(_device, new CommandEncoderDescriptor());
        // The sky colours are already sRGB-encoded, as the scene target stores its bytes. A flat
        // sky is just this clear; a gradient is drawn over it.
        var color = new RenderPassColorAttachment
        {
            View = view, ResolveTarget = resolve, LoadOp = LoadOp.Clear, StoreOp = StoreOp.Store,
            ClearValue = new Color { R = atm.SkyTop.X, G = atm.SkyTop.Y, B = atm.SkyTop.Z, A = 1 }
        };
        // Depth is stored for the finish pass, which reads it.
        var depthInfo = new RenderPassDepthStencilAttachment
        {
            View = depth, DepthLoadOp = LoadOp.Clear, DepthStoreOp = StoreOp.Store, DepthClearValue = 1,
            StencilLoadOp = LoadOp.Clear, StencilStoreOp = StoreOp.Store
        };
        // Every draw call records into this pass until EndScene or EndTarget ends it.
        _pass = _wgpu.CommandEncoderBeginRenderPass(_encoder, new RenderPassDescriptor
        {
            ColorAttachments = &color, ColorAttachmentCount = 1, DepthStencilAttachment = &depthInfo
        });
        // The sky is recorded first so later geometry draws over it.
        DrawSky();
    }

    /// <summary>
    /// Ends the render-target pass and submits it straight away, with no composite or UI pass.
    /// </summary>
    public unsafe void EndTarget()
    {
        _wgpu.RenderPassEncoderEnd(_pass);
        Submit();
    }

    /// <summary>
    /// Draws mesh vertices from first, count of them, or all when count is negative; twoSided turns
    /// on back-face darkening in the lit and toon shaders.
    /// </summary>
    public unsafe void Draw(Mesh mesh, in Matrix4x4 mvp, float alpha = 1, Tex? tex = null, bool twoSided = false,
        int first = 0, int count = -1)
    {
        var off = PushSlot(mvp, new(1, 1, 1, alpha), mesh.Bands, twoSided, material: mesh.Material);
        // The pipeline is chosen from the mesh's toon flag, the texture and the alpha.
        SetPipeline(mesh, tex, alpha, off);
        // The bound range covers the floats in use, not the buffer's whole capacity.
        _wgpu.RenderPassEncoderSetVertexBuffer(_pass, 0, mesh.Buf, 0, (ulong)(mesh.Floats * 4));
        _wgpu.RenderPassEncoderDraw(_pass, (uint)(count < 0 ? mesh.Verts : count), 1, (uint)first, 0);
    }

    /// <summary>
    /// Draws the first floats values of cpu as triangles through the scratch buffer: 6 floats per
    /// vertex untextured, 8 with a texture, so 48 textured floats give 6 vertices.
    /// </summary>
    public unsafe void DrawImmediate(float[] cpu, int floats, in Matrix4x4 mvp, float alpha = 1, Tex? tex = null)
    {
        // Scratch space runs out when one submit's immediate and particle vertices exceed its
        // capacity; Submit resets it.
        if (_scratchUsed + floats > _scratchCap) throw new InvalidOperationException("wgpu: scratch vertex buffer exhausted");
        fixed (float* p = cpu)
            _wgpu.QueueWriteBuffer(_queue, _scratch, (ulong)(_scratchUsed * 4), p, (nuint)(floats * 4));
        var off = PushSlot(mvp, new(1, 1, 1, alpha),
            material: tex != null ? MaterialLook.Canvas : MaterialLook.Default);
        SetPipeline(null, tex, alpha, off);
        // The buffer is bound at this draw's own offset, so the draw starts at vertex 0.
        _wgpu.RenderPassEncoderSetVertexBuffer(_pass, 0, _scratch, (ulong)(_scratchUsed * 4), (ulong)(floats * 4));
        _wgpu.RenderPassEncoderDraw(_pass, (uint)(floats / (tex != null ? 8 : 6)), 1, 0, 0);
        // Advanced only after the draw is recorded, reserving the range until the next submit.
        _scratchUsed += floats;
    }

    // Particles: depth-tested, alpha-blended or additive by pipeline.
    public unsafe void DrawVfx(float[] cpu, in Matrix4x4 viewProj, bool additive)
    {
        // An empty particle list records nothing and uses no uniform slot.
        if (cpu.Length == 0) return;
        if (_scratchUsed + cpu.Length > _scratchCap) throw new InvalidOperationException("wgpu: scratch vertex buffer exhausted");
        fixed (float* p = cpu)
            _wgpu.QueueWriteBuffer(_queue, _scratch, (ulong)(_scratchUsed * 4), p, (nuint)(cpu.Length * 4));
        // Particles use the view-projection as their transform and a neutral tint; their colour
        // comes from the vertices.
        var off = PushSlot(viewProj, Vector4.One);
        _wgpu.RenderPassEncoderSetPipeline(_pass, additive ? _vfxAdd : _vfxAlpha);
        _wgpu.RenderPassEncoderSetBindGroup(_pass, 0, _ubg, 1, &off);
        _wgpu.RenderPassEncoderSetVertexBuffer(_pass, 0, _scratch, (ulong)(_scratchUsed * 4), (ulong)(cpu.Length * 4));
        // Seven floats per vertex (position, rgba), so 21 floats draw one triangle.
        _wgpu.RenderPassEncoderDraw(_pass, (uint)(cpu.Length / 7), 1, 0, 0);
        _scratchUsed += cpu.Length;
    }

    /// <summary>
    /// Picks one of ten pipelines: without a mesh, immediate draws use the sprite or plain colour
    /// pair; otherwise toon-textured, toon, lit-textured or lit mesh, in that priority. Any alpha
    /// below 1 takes the alpha variant, so a toon mesh without texture at alpha 0.5 gets
    /// _toonAlpha.
    /// </summary>
    private unsafe void SetPipeline(Mesh? mesh, Tex? tex, float alpha, uint off)
    {
        bool translucent = alpha < 1f;
        var p = mesh == null
            ? (tex != null ? (translucent ? _spriteTexAlpha : _spriteTexOpaque) : (translucent ? _colorAlpha : _colorOpaque))
            : mesh.Toon && tex != null ? (translucent ? _toonTexAlpha : _toonTexOpaque)
            : mesh.Toon ? (translucent ? _toonAlpha : _toonOpaque)
            : tex != null ? (translucent ? _texAlpha : _texOpaque)
            : (translucent ? _meshAlpha : _meshOpaque);
        _wgpu.RenderPassEncoderSetPipeline(_pass, p);
        _wgpu.RenderPassEncoderSetBindGroup(_pass, 0, _ubg, 1, &off);
        // Group 1 is bound only with a texture, matching the pipelines that declare it.
        if (tex != null) _wgpu.RenderPassEncoderSetBindGroup(_pass, 1, tex.Bind, 0, null);
    }

    public unsafe void EndScene()
    {
        // The scene pass must end before the window pass on the same encoder begins.
        _wgpu.RenderPassEncoderEnd(_pass);

        var info = new RenderPassColorAttachment
        {
            View = _colorView,
            LoadOp = _low != null ? LoadOp.Clear : LoadOp.Load,
            StoreOp = StoreOp.Store,
            ClearValue = new Color { R = 0, G = 0, B = 0, A = 1 }
        };
        var pass = _wgpu.CommandEncoderBeginRenderPass(_encoder, new RenderPassDescriptor { ColorAttachments = &info, ColorAttachmentCount = 1 });
        // The finish slot is pushed after every scene slot, so the single upload at submit carries
        // it as well.
        if (_finishBind != null) Quad(pass, _finish, _finishBind, PushFinish());
        else if (_low != null) Quad(pass, _blit, _lowBind);
        // The UI is blended last, over the composited scene.
        if (_ui != null) Quad(pass, _overlay, _ui.Bind);
        _wgpu.RenderPassEncoderEnd(pass);
    }

    /// <summary>
    /// Draws the full-screen quad with the given pipeline and group-1 bind group; without a slot it
    /// pushes an identity slot with a neutral tint.
    /// </summary>
    private unsafe void Quad(RenderPassEncoder* pass, RenderPipeline* pipeline, BindGroup* bind, uint? slot = null)
    {
        var off = slot ?? PushSlot(Matrix4x4.Identity, Vector4.One);
        _wgpu.RenderPassEncoderSetPipeline(pass, pipeline);
        _wgpu.RenderPassEncoderSetBindGroup(pass, 0, _ubg, 1, &off);
        _wgpu.RenderPassEncoderSetBindGroup(pass, 1, bind, 0, null);
        _wgpu.RenderPassEncoderSetVertexBuffer(pass, 0, _quad, 0, 6 * 5 * 4);
        _wgpu.RenderPassEncoderDraw(pass, 6, 1, 0, 0);
    }

    /// <summary>
    /// Copies the window colour into the readback buffer, submits the frame's encoder, blocks until
    /// the copy is mapped and returns tightly packed RGBA rows. It records into the current
    /// encoder, so it belongs after EndScene and replaces Present as the frame's submit.
    /// </summary>
    public unsafe byte[] ReadFrame()
    {
        // Copy into a mappable buffer with 256-aligned rows, then strip the row padding.
        if (_readback == null)
        {
            // Buffer copies need rows padded to 256 bytes: a 1000-pixel row of 4000 bytes becomes
            // 4096.
            _bpr = (uint)(((_w * 4) + 255) / 256 * 256);
            _readback = _wgpu.DeviceCreateBuffer(_device, new BufferDescriptor { Size = _bpr * (ulong)_h, Usage = BufferUsage.CopyDst | BufferUsage.MapRead });
        }
        // The frame array is reallocated only when the window size changes.
        if (_frame.Length != _w * _h * 4) _frame = new byte[_w * _h * 4];

        var src = new ImageCopyTexture { Texture = _color, MipLevel = 0, Aspect = TextureAspect.All };
        var dst = new ImageCopyBuffer { Buffer = _readback, Layout = new TextureDataLayout { Offset = 0, BytesPerRow = _bpr, RowsPerImage = (uint)_h } };
        var e = new Extent3D((uint)_w, (uint)_h, 1);
        _wgpu.CommandEncoderCopyTextureToBuffer(_encoder, in src, in dst, in e);
        Submit();
        // Reset before mapping so the wait loop sees only this map's result.
        _mapped = 0;
        _wgpu.BufferMapAsync(_readback, MapMode.Read, 0, (nuint)_bpr * (uint)_h,
            new PfnBufferMapCallback(new BufferMapCallback((status, _) => _mapped = status == BufferMapAsyncStatus.Success ? 1 : -1)), null);
        // Blocking polls drive the device until the map callback has set the status.
        while (_mapped == 0)
            _native.DevicePoll(_device, true, null);
        if (_mapped < 0) throw new InvalidOperationException("wgpu: readback map failed");

        var mapped = (byte*)_wgpu.BufferGetConstMappedRange(_readback, 0, (nuint)_bpr * (uint)_h);
        // Each padded row is copied without its padding, into row·w·4 of the frame.
        for (var row = 0; row < _h; row++)
            Marshal.Copy((nint)mapped + row * (int)_bpr, _frame, row * _w * 4, _w * 4);
        // Unmapping lets the next frame's copy target the buffer again.
        _wgpu.BufferUnmap(_readback);
        return _frame;
    }

    // Window presentation of the scene colour. Without a surface texture this frame only
    // submits its commands.
    public unsafe void Present()
    {
        // The current surface texture must be acquired before the blit can target it.
        SurfaceTexture tex;
        _wgpu.SurfaceGetCurrentTexture(_surface, &tex);
        // When no texture is available the recorded commands are still submitted, which also
        // uploads the ring and frees the scratch space.
        if (tex.Status != SurfaceGetCurrentTextureStatus.Success) { Submit(); return; }
        var view = _wgpu.TextureCreateView(tex.Texture, null);
        var info = new RenderPassColorAttachment
        {
            View = view, LoadOp = LoadOp.Clear, StoreOp = StoreOp.Store,
            ClearValue = new Color { R = 0, G = 0, B = 0, A = 1 }
        };
        var pass = _wgpu.CommandEncoderBeginRenderPass(_encoder, new RenderPassDescriptor { ColorAttachments = &info, ColorAttachmentCount = 1 });
        // Pushed before Submit so the upload includes this slot.
        var off = PushSlot(Matrix4x4.Identity, Vector4.One);
        _wgpu.RenderPassEncoderSetPipeline(pass, _blitSurface);
        _wgpu.RenderPassEncoderSetBindGroup(pass, 0, _ubg, 1, &off);
        // Samples the window colour with the nearest sampler, which the surface shader may convert
        // to linear.
        _wgpu.RenderPassEncoderSetBindGroup(pass, 1, _colorBind, 0, null);
        _wgpu.RenderPassEncoderSetVertexBuffer(pass, 0, _quad, 0, 6 * 5 * 4);
        _wgpu.RenderPassEncoderDraw(pass, 6, 1, 0, 0);
        _wgpu.RenderPassEncoderEnd(pass);
        // Commands must be submitted before the surface presents the texture they draw into.
        Submit();
        _wgpu.SurfacePresent(_surface);
        // The frame's reference to the surface texture is released after presenting.
        _wgpu.TextureRelease(tex.Texture);
    }

    // Uploads the uniform ring and submits the recorded commands.
    private unsafe void Submit()
    {
        // Only the slots used this frame are uploaded; the queued write precedes the command
        // buffer submitted below, so the draws read these values.
        var stage = _ustage;
        fixed (byte* p = stage)
            _wgpu.QueueWriteBuffer(_queue, _ubuf, 0, p, (nuint)(_ucount * UStride));
        var buf = _wgpu.CommandEncoderFinish(_encoder, new CommandBufferDescriptor());
        _wgpu.QueueSubmit(_queue, 1, &buf);
        // Scratch space is reusable once its vertices are submitted; the slot count resets in
        // BeginScene instead.
        _scratchUsed = 0;
    }

    public unsafe void Dispose()
    {
        // Destroys the device, which invalidates every resource created from it, then disposes the
        // API binding.
        _wgpu.DeviceDestroy(_device);
        _wgpu.Dispose();
    }

    /// <summary>
    /// The explicit interface members cast to this renderer's own types, so a handle from another
    /// IGpu implementation throws InvalidCastException.
    /// </summary>
    IGpuMesh IGpu.NewMesh(float[] cpu, bool textured, int bands, MaterialLook? material) => NewMesh(cpu, textured, bands, material);
    void IGpu.UpdateMesh(IGpuMesh m, float[] cpu) => UpdateMesh((Mesh)m, cpu);
    void IGpu.DropMesh(IGpuMesh m) => DropMesh((Mesh)m);
    void IGpu.BeginTarget(IGpuTex target, in Atmosphere atm) => BeginTarget((Tex)target, in atm);
    void IGpu.Draw(IGpuMesh mesh, in Matrix4x4 mvp, float alpha, IGpuTex? tex, bool twoSided, int first, int count)
        => Draw((Mesh)mesh, mvp, alpha, (Tex?)tex, twoSided, first, count);
    void IGpu.DrawImmediate(float[] cpu, int floats, in Matrix4x4 mvp, float alpha, IGpuTex? tex) => DrawImmediate(cpu, floats, mvp, alpha, (Tex?)tex);
    void IGpu.BeginFrame(in Atmosphere atm) => BeginFrame(in atm);
    void IGpu.DrawVfx(float[] cpu, in Matrix4x4 viewProj, bool additive) => DrawVfx(cpu, viewProj, additive);
    IGpuFigure IGpu.NewFigure(FigureData figure, System.Collections.Generic.IReadOnlyList<IGpuTex?> textures) => NewFigure(figure, textures);
    void IGpu.UpdateFigurePalette(IGpuFigure f, float[] palette) => UpdateFigurePalette((Figure)f, palette);
    void IGpu.UpdateFigureDyn(IGpuFigure f, float[] dyn, int verts) => UpdateFigureDyn((Figure)f, dyn, verts);
    void IGpu.DrawFigureDepth(IGpuFigure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light) => DrawFigureDepth((Figure)f, mvp, alpha, effect, light);
    void IGpu.DrawFigure(IGpuFigure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light, bool dark, int first, int count) => DrawFigure((Figure)f, mvp, alpha, effect, light, dark, first, count);
    void IGpu.DropFigure(IGpuFigure f) => DropFigure((Figure)f);
    IGpuTex IGpu.NewTexture(byte[] rgba, int w, int h, bool wrap, bool renderTarget, bool linear) => NewTexture(rgba, w, h, wrap, renderTarget, linear);
    void IGpu.UpdateTexture(IGpuTex t, byte[] rgba, int w, int h, bool? wrap) => UpdateTexture((Tex)t, rgba, w, h, wrap);
    void IGpu.DropTexture(IGpuTex t) => DropTexture((Tex)t);
}
