/*
 * Stand-in for wgpu-native (libwgpu_native.so), the WebGPU device that Silk.NET.WebGPU loads.
 * These machines have no GPU. It exports the wgpu* functions that 004's Gpu.cs and Silk's
 * WebGPUSurface.CreateWebGPUSurface call, with the signatures of the webgpu.h that Silk.NET.WebGPU
 * 2.23.0 binds. Handles are plain allocations; the adapter, device and map callbacks run at once,
 * on the calling thread; a mapped buffer reads as zeros. Nothing is rendered: a screenshot comes
 * out blank. wgpuDevicePoll is the wgpu-native export Silk checks for the "wgpu.h" extension.
 */
#include <stdint.h>
#include <stdlib.h>

typedef uint32_t WGPUBool;
typedef void (*WGPURequestAdapterCallback)(uint32_t status, void *adapter, const char *message, void *userdata);
typedef void (*WGPURequestDeviceCallback)(uint32_t status, void *device, const char *message, void *userdata);
typedef void (*WGPUErrorCallback)(uint32_t type, const char *message, void *userdata);
typedef void (*WGPUBufferMapCallback)(uint32_t status, void *userdata);

typedef struct WGPUBufferDescriptor {
    const void *nextInChain;
    const char *label;
    uint32_t usage;
    uint64_t size;
    WGPUBool mappedAtCreation;
} WGPUBufferDescriptor;

typedef struct WGPUSurfaceTexture {
    void *texture;
    WGPUBool suboptimal;
    uint32_t status;
} WGPUSurfaceTexture;

/* Status 0 is Success for adapter, device, map and surface texture alike. */
enum { Success = 0 };
/* WGPUTextureFormat_BGRA8UnormSrgb, what wgpu-native prefers for an X11 surface. */
enum { Bgra8UnormSrgb = 24 };

struct buffer { unsigned char *data; uint64_t size; };
struct device { void *queue; };

static void *handle(void) { return calloc(1, 16); }

void *wgpuCreateInstance(const void *descriptor) { return handle(); }
void *wgpuInstanceCreateSurface(void *instance, const void *descriptor) { return handle(); }

void wgpuInstanceRequestAdapter(void *instance, const void *options, WGPURequestAdapterCallback callback, void *userdata)
{
    callback(Success, handle(), NULL, userdata);
}

void wgpuAdapterRequestDevice(void *adapter, const void *descriptor, WGPURequestDeviceCallback callback, void *userdata)
{
    struct device *d = calloc(1, sizeof *d);
    d->queue = handle();
    callback(Success, d, NULL, userdata);
}

/* No command ever fails here, so the error callback is never called. */
void wgpuDeviceSetUncapturedErrorCallback(void *device, WGPUErrorCallback callback, void *userdata) { }
void *wgpuDeviceGetQueue(void *device) { return ((struct device *)device)->queue; }
void wgpuDeviceDestroy(void *device) { }
WGPUBool wgpuDevicePoll(void *device, WGPUBool wait, const void *wrappedSubmissionIndex) { return 1; }

void *wgpuDeviceCreateBindGroupLayout(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreateBindGroup(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreateSampler(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreateShaderModule(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreateTexture(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreatePipelineLayout(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreateRenderPipeline(void *device, const void *descriptor) { return handle(); }
void *wgpuDeviceCreateCommandEncoder(void *device, const void *descriptor) { return handle(); }

/* A buffer holds its bytes, zeroed, so that a mapped range reads as zeros. */
void *wgpuDeviceCreateBuffer(void *device, const WGPUBufferDescriptor *descriptor)
{
    struct buffer *b = calloc(1, sizeof *b);
    b->size = descriptor->size;
    b->data = calloc(1, descriptor->size ? descriptor->size : 1);
    return b;
}

/* Destroy frees the storage; the handle stays, as in wgpu-native. */
void wgpuBufferDestroy(void *buffer)
{
    struct buffer *b = buffer;
    free(b->data);
    b->data = NULL;
}

void wgpuBufferMapAsync(void *buffer, uint32_t mode, size_t offset, size_t size, WGPUBufferMapCallback callback, void *userdata)
{
    callback(Success, userdata);
}

const void *wgpuBufferGetConstMappedRange(void *buffer, size_t offset, size_t size)
{
    struct buffer *b = buffer;
    return b->data ? b->data + offset : NULL;
}

void wgpuBufferUnmap(void *buffer) { }

void *wgpuTextureCreateView(void *texture, const void *descriptor) { return handle(); }
void wgpuTextureRelease(void *texture) { free(texture); }

/* The device draws nothing, so writes and copies are taken and dropped. */
void wgpuQueueWriteBuffer(void *queue, void *buffer, uint64_t offset, const void *data, size_t size) { }
void wgpuQueueWriteTexture(void *queue, const void *destination, const void *data, size_t size, const void *layout, const void *extent) { }
void wgpuQueueSubmit(void *queue, size_t count, void *const *commands) { }

void *wgpuCommandEncoderBeginRenderPass(void *encoder, const void *descriptor) { return handle(); }
void wgpuCommandEncoderCopyTextureToBuffer(void *encoder, const void *source, const void *destination, const void *size) { }
void *wgpuCommandEncoderFinish(void *encoder, const void *descriptor) { return handle(); }

void wgpuRenderPassEncoderSetPipeline(void *pass, void *pipeline) { }
void wgpuRenderPassEncoderSetBindGroup(void *pass, uint32_t index, void *group, size_t offsetCount, const uint32_t *offsets) { }
void wgpuRenderPassEncoderSetVertexBuffer(void *pass, uint32_t slot, void *buffer, uint64_t offset, uint64_t size) { }
void wgpuRenderPassEncoderSetIndexBuffer(void *pass, void *buffer, uint32_t format, uint64_t offset, uint64_t size) { }
void wgpuRenderPassEncoderDraw(void *pass, uint32_t vertices, uint32_t instances, uint32_t firstVertex, uint32_t firstInstance) { }
void wgpuRenderPassEncoderDrawIndexed(void *pass, uint32_t indices, uint32_t instances, uint32_t firstIndex, int32_t baseVertex, uint32_t firstInstance) { }
void wgpuRenderPassEncoderEnd(void *pass) { }

uint32_t wgpuSurfaceGetPreferredFormat(void *surface, void *adapter) { return Bgra8UnormSrgb; }
void wgpuSurfaceConfigure(void *surface, const void *config) { }

/* Each frame's surface texture is a fresh handle, released by the caller after presenting. */
void wgpuSurfaceGetCurrentTexture(void *surface, WGPUSurfaceTexture *out)
{
    out->texture = handle();
    out->suboptimal = 0;
    out->status = Success;
}

void wgpuSurfacePresent(void *surface) { }
