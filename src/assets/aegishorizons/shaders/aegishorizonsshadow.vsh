#version 330 core
// Shadow casters: distant terrain vertices placed by their page offset and origin, seen by the sun.
layout(location = 0) in vec4 packedPosition;

uniform mat4 shadowMatrix;
uniform vec3 origin;
uniform samplerBuffer horizonPages;

out vec3 offset;

void main() {
  vec4 page = texelFetch(horizonPages, gl_VertexID / 64);
  vec3 local = vec3((packedPosition.x - 16384.0) * page.w, packedPosition.y / 8.0, (packedPosition.z - 16384.0) * page.w);
  offset = local + page.xyz + origin;
  gl_Position = shadowMatrix * vec4(offset, 1.0);
}
