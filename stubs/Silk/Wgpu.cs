// Stands in for Silk.NET.WebGPU.Extensions.WGPU (not served): the wgpu-native extension of
// Silk.NET.WebGPU, with only DevicePoll. WebGPU.TryGetDeviceExtension finds it by its
// Extension name when the loaded library exports wgpuDevicePoll.
using Silk.NET.Core.Attributes;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Native;

namespace Silk.NET.WebGPU.Extensions.WGPU;

[Extension("wgpu.h")]
public sealed unsafe class Wgpu : NativeExtension<WebGPU>
{
    public Wgpu(INativeContext ctx) : base(ctx) { }

    /// <summary>
    /// Runs the device's pending callbacks; with wait, first blocks until submitted work is done.
    /// True when the queue is empty.
    /// </summary>
    public bool DevicePoll(Device* device, bool wait, void* wrappedSubmissionIndex) =>
        ((delegate* unmanaged[Cdecl]<Device*, uint, void*, uint>)Load("wgpuDevicePoll"))(device, wait ? 1u : 0u, wrappedSubmissionIndex) != 0;

    // A real binding's entry-point table is generated (SilkTouch); this one asks the library each time.
    protected override IVTable CreateVTable() => new Entries(_ctx);

    private sealed class Entries(INativeContext ctx) : IVTable
    {
        public nint Load(string entryPoint) => ctx.GetProcAddress(entryPoint);
        [Obsolete("Use method without slot")]
        public nint Load(int slot, string entryPoint) => Load(entryPoint);
        public IVTable Clone() => new Entries(ctx);
        public void Purge() { }
        public void Dispose() { }
    }
}
