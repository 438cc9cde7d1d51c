#version 330 core
in vec3 offset;
in vec3 normal;
in vec2 uv;
flat in vec4 rect;
flat in uint tint;
flat in vec4 light;

uniform vec3 cameraPosition;
uniform vec4 ambientColor;
uniform int pointLightQuantity;
uniform vec3 sunDirection;
uniform float shadowIntensity;
uniform vec4 fogColor;
uniform float haze;
uniform float nearFogDensity;
uniform float fogMinimum;
uniform float flatFogDensity;
uniform float flatFogStart;
uniform float maxDistance;
uniform float nearViewDistance;
uniform vec2 coverageOrigin;
uniform float coverageSize;
uniform float time;
uniform vec2 frameSize;
uniform vec2 ditherScale;
uniform vec2 atlasSize;
uniform vec2 atlasPadding;
uniform float blockTextureWidth;
uniform float waterPass;
uniform float seasonRel;
uniform float seaLevel;
uniform float atlasHeight;
uniform float seasonTemperature;
uniform vec4 colorMapRects[40];
uniform float tileFade;
uniform vec4 tileBounds;
uniform vec2 tileDither;
uniform float detailPass;
uniform sampler2D terrainTexture;
uniform sampler2D colorMapTexture;
uniform sampler2D coverageTexture;

// False when the fragment is outside its tile, dithered out, beyond maxDistance, or over a column
// the game draws itself (live) or detail covers (complete, for tiles only).
bool shown() {
  vec3 world = offset + cameraPosition;
  if (world.x < tileBounds.x || world.z < tileBounds.y || world.x >= tileBounds.z || world.z >= tileBounds.w) return false;
  vec2 cell = floor(gl_FragCoord.xy * ditherScale);
  float d = fract(52.9829189 * fract(dot(cell, vec2(0.06711056, 0.00583715))));
  if (d >= tileFade || d < tileDither.x || d >= tileDither.y || length(offset.xz) > maxDistance) return false;
  ivec2 column = ivec2(floor(world.xz / 32.0) - coverageOrigin);
  if (any(lessThan(column, ivec2(0))) || any(greaterThanEqual(column, ivec2(coverageSize)))) return true;
  vec4 cover = texelFetch(coverageTexture, column, 0);
  return cover.r < 0.5 && (detailPass > 0.5 || cover.g < 0.5);
}

// The atlas texel at the quad's rectangle, tinted by its colour map at the climate it carries.
vec4 surface() {
  vec4 color = texture(terrainTexture, mix(rect.xy, rect.zw, uv));
  uint map = tint & 0xFFu;
  if (map > 0u) {
    vec4 r = colorMapRects[min(map - 1u, 39u)];
    vec2 climate = vec2(tint >> 16u & 0xFFu, tint >> 24u) / 255.0;
    color.rgb *= texture(colorMapTexture, r.xy + r.zw * climate).rgb;
  }
  return color;
}

vec3 lit(vec3 color, float shadow) {
  float sun = max(dot(normal, sunDirection / max(length(sunDirection), 1e-4)), 0.0) * (1.0 - shadowIntensity * (1.0 - shadow));
  vec3 lighting = max(light.rgb, light.a * (ambientColor.rgb + vec3(0.5 * sun)));
  float fog = max(fogMinimum, 1.0 - exp(-length(offset) * nearFogDensity * (0.1 + haze)));
  fog = max(fog, clamp((flatFogStart - offset.y) * flatFogDensity, 0.0, 1.0));
  return mix(color * lighting, fogColor.rgb, clamp(fog, 0.0, 1.0));
}
uniform sampler2D liquidDepth;
uniform sampler2D depthTexture;
uniform vec4 waterMurkColor;
uniform float cameraUnderwater;
uniform float zNear;
uniform float zFar;
uniform float groundMorph;
uniform float morphAmount;

out vec4 outColor;

float linear(float depth) {
  return 2.0 * zNear * zFar / (zFar + zNear - (depth * 2.0 - 1.0) * (zFar - zNear));
}

// Water behind the game's own near water is left to it; the rest is murkier the more lies below.
void main() {
  if (!shown()) discard;
  vec2 screen = gl_FragCoord.xy / frameSize;
  if (texture(liquidDepth, screen).r < gl_FragCoord.z) discard;
  float below = linear(texture(depthTexture, screen).r) - linear(gl_FragCoord.z);
  vec4 color = surface();
  vec3 water = mix(color.rgb, waterMurkColor.rgb, clamp(below / 16.0, 0.0, 1.0) * waterMurkColor.a);
  outColor = vec4(lit(water, 1.0), clamp(0.5 + below / 32.0, 0.5, 0.95));
}
