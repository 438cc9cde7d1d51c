#version 330 core
in vec3 offset;

uniform float useCoverage;
uniform vec3 cameraPosition;
uniform vec2 coverageOrigin;
uniform float coverageSize;
uniform sampler2D coverageTexture;

// Writes depth; with useCoverage, columns the game has loaded cast their own shadows instead.
void main() {
  if (useCoverage > 0.5) {
    ivec2 column = ivec2(floor((offset.xz + cameraPosition.xz) / 32.0) - coverageOrigin);
    if (all(greaterThanEqual(column, ivec2(0))) && all(lessThan(column, ivec2(coverageSize)))
        && texelFetch(coverageTexture, column, 0).r > 0.5) discard;
  }
  gl_FragDepth = gl_FragCoord.z;
}
