// Projection shaders (ShaderSource.EntryPoints): a full-screen triangle and one pixel shader per
// upload layout of FrameUploader. Compiled at run time by D3DRenderer.

// ShaderParams, bound to b0 in both stages: colour-matrix rows (y, cb, cr, 1), the source UV
// rectangle (x, y, width, height) and (SrcWidth, SrcHeight, 1/SrcWidth, 1/SrcHeight).
cbuffer Params : register(b0)
{
    float4 RowR;
    float4 RowG;
    float4 RowB;
    float4 UvRect;
    float4 SrcSize;
};

Texture2D Plane0 : register(t0);
Texture2D Plane1 : register(t1);
SamplerState LinearClamp : register(s0);

struct VsOut
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

// No vertex buffer: Draw(3, 0) makes one triangle that covers the viewport; its corners at
// t = 0 and 1 land on the UV rectangle's corners.
VsOut VsMain(uint id : SV_VertexID)
{
    float2 t = float2((id << 1) & 2, id & 2);
    VsOut output;
    output.Position = float4(t.x * 2 - 1, 1 - t.y * 2, 0, 1);
    output.Uv = UvRect.xy + t * UvRect.zw;
    return output;
}

float4 ToRgb(float y, float cb, float cr)
{
    float4 yuv = float4(y, cb, cr, 1);
    return float4(saturate(float3(dot(RowR, yuv), dot(RowG, yuv), dot(RowB, yuv))), 1);
}

// NV12: t0 = luma (R8), t1 = interleaved chroma at half size (R8G8).
float4 PsNv12(VsOut input) : SV_Target
{
    float2 chroma = Plane1.Sample(LinearClamp, input.Uv).rg;
    return ToRgb(Plane0.Sample(LinearClamp, input.Uv).r, chroma.x, chroma.y);
}

// YUY2: t0 holds two pixels per texel (Y0, U, Y1, V) at half width; the pixel's x parity picks
// its luma.
float4 PsYuy2(VsOut input) : SV_Target
{
    uint2 pixel = (uint2)min(input.Uv * SrcSize.xy, SrcSize.xy - 1);
    float4 pair = Plane0.Load(int3(pixel.x >> 1, pixel.y, 0));
    return ToRgb((pixel.x & 1) ? pair.b : pair.r, pair.g, pair.a);
}

// RGB32 frames and the delay slots are already RGB; the alpha byte is ignored.
float4 PsRgb(VsOut input) : SV_Target
{
    return float4(Plane0.Sample(LinearClamp, input.Uv).rgb, 1);
}
