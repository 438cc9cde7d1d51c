#version 330 core
// Distant terrain (12-byte vertices, 16-byte quad records) and captured detail (24-byte vertices,
// 4-byte quad records), placed by their 64-vertex page's offset and origin (camera-relative).
layout(location = 0) in vec4 packedPosition;
layout(location = 1) in vec4 packedNormalOrUv;
layout(location = 2) in vec4 detailLight;
layout(location = 3) in int detailFlags;
layout(location = 4) in vec2 detailShorts;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 origin;
uniform float detailPass;
uniform float groundMorph;
uniform float morphAmount;
uniform vec2 morphCenter;
uniform vec2 morphSplit;
uniform usamplerBuffer horizonQuads;
uniform samplerBuffer horizonPages;
uniform sampler2D rectTexture;

out vec3 offset;
out vec3 normal;
out vec2 uv;
flat out vec4 rect;
flat out uint tint;
flat out vec4 light;

vec3 octahedral(vec2 packed) {
  vec2 e = packed * 2.0 - 1.0;
  vec3 n = vec3(e.x, 1.0 - abs(e.x) - abs(e.y), e.y);
  if (n.y < 0.0) n.xz = (1.0 - abs(n.zx)) * vec2(e.x >= 0.0 ? 1.0 : -1.0, e.y >= 0.0 ? 1.0 : -1.0);
  return normalize(n);
}

uint rectInt(int texel) {
  uvec4 b = uvec4(round(texelFetch(rectTexture, ivec2(texel % 1024, texel / 1024), 0) * 255.0));
  return b.r | b.g << 8u | b.b << 16u | b.a << 24u;
}

void main() {
  vec4 page = texelFetch(horizonPages, gl_VertexID / 64);
  uvec4 quad = texelFetch(horizonQuads, gl_VertexID / 4);
  vec3 local = vec3(packedPosition.x - 16384.0, 0.0, packedPosition.z - 16384.0) * page.w;
  if (detailPass > 0.5) {
    local.y = (packedPosition.y - 16384.0) * page.w;
    uv = packedNormalOrUv.xy / 65536.0;
    rect = vec4(0.0, 0.0, 1.0, 1.0);
    normal = vec3(0.0, 1.0, 0.0);
    light = detailLight;
  } else {
    local.y = groundMorph > 0.5 ? mix(packedPosition.w, packedPosition.y, morphAmount) / 8.0 : packedPosition.y / 8.0;
    int corner = gl_VertexID % 4;
    uv = vec2(corner == 1 || corner == 2 ? 1.0 : 0.0, corner >= 2 ? 1.0 : 0.0);
    uint first = rectInt(int(quad.w & 0xFFFFu) * 2), second = rectInt(int(quad.w & 0xFFFFu) * 2 + 1);
    rect = vec4(first & 0xFFFFu, first >> 16u, second & 0xFFFFu, second >> 16u) / 32768.0;
    normal = octahedral(packedNormalOrUv.xy);
    light = vec4(quad.x & 0xFFu, quad.x >> 8u & 0xFFu, quad.x >> 16u & 0xFFu, quad.x >> 24u) / 255.0;
  }
  tint = detailPass > 0.5 ? quad.x : quad.z;
  offset = local + page.xyz + origin;
  gl_Position = projectionMatrix * modelViewMatrix * vec4(offset, 1.0);
}
