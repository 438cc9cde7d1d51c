/*
 * Turns one horizon tile's sampled arrays into render meshes. Build walks the 32x32 interior cells
 * row by row. Each cell with ground gets a top surface, walls or border skirts, a water surface,
 * and at most one kind of plant cover: layered vegetation, an explicit canopy, smoothed forest
 * tops or single trees. At fine steps the top is merged flat rectangles; at coarse steps it is
 * per-cell sloped facets or merged level stretches. All geometry goes through quad, which writes
 * ten custom ints per vertex and, once a mesh holds a morphed quad, a target height per vertex.
 * Meshes are shared per atlas, water and foliage key, and span and wall merge equal neighbours.
 */
namespace BravaNix.Horizons;

using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>Builds the meshes of one horizon tile: 32x32 ground cells with their walls, water, vegetation layers and stand-in trees.</summary>
public static class HorizonMesh
{
    /// <summary>
    /// Cells whose step is at most this build as flat block tops with vertical walls. Larger steps
    /// switch to sloped per-cell facets, per-sample normals, border skirts and, when a complete
    /// parent is given, morphing.
    /// </summary>
    public const int BlockStep = 1024;
    /// <summary>
    /// Sentinel light value: useSkyLight replaces every array entry equal to it with the caller's
    /// skyLight, and quads built without a light argument also default to it.
    /// </summary>
    const int estimatedLight = unchecked((int)0xff000000);

    /// <summary>
    /// Returns one part per (atlas number, water, foliage) combination actually used. forests
    /// enables tree geometry. blocks maps block ids to materials, and unknown ids fall back to a
    /// given material. vegetation is indexed by the low byte of each climate value. parentGround,
    /// when complete and free of zeros, enables morphing toward the parent level. The tile's three
    /// light arrays are changed in place.
    /// </summary>
    public static List<HorizonMeshPart> Build(HorizonTile tile, HorizonMaterial[] materials, bool forests, IReadOnlyDictionary<int, HorizonMaterial>? blocks = null, HorizonForest[]? vegetation = null, ushort[]? parentGround = null, int skyLight = estimatedLight)
    {
        // Done before any geometry, so every quad below reads the final light value rather than
        // the sentinel.
        useSkyLight(tile.Light, skyLight); useSkyLight(tile.WaterLight, skyLight); useSkyLight(tile.CanopyLight, skyLight);
        // Filled lazily by meshFor; each key here becomes one returned part.
        var meshes = new Dictionary<(int, bool, bool), MeshData>();
        // Created on the first wall call and kept for the whole tile, so wall runs persist from
        // one row of cells to the next.
        WallRun[]? walls = null;
        var climateTints = new int[HorizonProtocol.Count];
        // Keeps bits 16-23 of the climate value in place. The top byte gets the rainfall from
        // Climate.GetRainFall, fed bits 8-15 and the ground height minus one. The low 16 bits stay
        // free for each material's own color map.
        for (int i = 0; i < climateTints.Length; i++)
            climateTints[i] = ((tile.Climate[i] >> 16) & 0xff) << 16 | Climate.GetRainFall((tile.Climate[i] >> 8) & 0xff, tile.Ground[i] - 1) << 24;
        // Arrays are row-major with row length n: cell (x, z) is z * n + x. Interior cells run
        // from 1 to 32, and the ring around them is read only as neighbours.
        var key = tile.Key; var step = key.Step; var n = HorizonProtocol.Samples;
        // Morphing needs a step above BlockStep, a level below MaxLevel and a parent height array
        // of full length. A zero height in either array marks a missing sample and turns morphing
        // off for the whole tile.
        var morph = step > BlockStep && key.Level < HorizonProtocol.MaxLevel && parentGround?.Length == HorizonProtocol.Count && !parentGround.Contains((ushort)0) && !tile.Ground.Contains((ushort)0) ? new HorizonMorph(key, tile.Ground, parentGround) : null;
        // True with no parent at all, or with a parent whose heights all equal the first. Only
        // then may level coarse cells merge into larger quads.
        var flatParent = parentGround == null || parentGround.All(height => height == parentGround[0]);
        // Only coarse tiles get per-sample normals; they feed the sloped facets and flat().
        var normals = step > BlockStep ? VertexNormals(tile.Ground, step) : null;
        // LOD0 forests are blocks; distant ones need geometry, so are rebuilt from the tile's ground and cover.
        var canopyTops = forests && step >= 8 ? forestTops() : null;
        // Visited flags, one array per kind of merged surface, so span never covers a cell twice.
        // The per-layer vegetation arrays are allocated only when that layer index first appears.
        var done = new bool[HorizonProtocol.Count]; var water = new bool[HorizonProtocol.Count]; var canopies = new bool[HorizonProtocol.Count]; var vegetated = new bool[HorizonProtocol.MaxVegetationLayers][];
        for (int gridZ = 1; gridZ <= 32; gridZ++)
            for (int gridX = 1; gridX <= 32; gridX++)
            {
                // Local coordinates start at zero for the first interior cell. With step 4, gridX
                // 3 gives left 8, and the cell reaches 12.
                var i = gridZ * n + gridX;
                var left = (gridX - 1) * step;
                var top = (gridZ - 1) * step;
                // A height of zero marks a missing cell, which produces no geometry.
                if (tile.Ground[i] != 0)
                {
                    // The surface block, when it maps to a known material, overrides the indexed
                    // material.
                    var material = resolve(tile.SurfaceBlock[i], materials[tile.Material[i]]);
                    var mesh = meshFor(material.Texture.atlasNumber, false);
                    // Lake cells, whose water stands above their ground, clear bit 0x1000 of every
                    // color map taken from a ground material.
                    var groundMask = lake(i) ? ~0x1000 : ~0;
                    // The low 16 bits come from the material and the upper bits from the climate
                    // tint. Later code joins colorMap & -65536 with other materials' low bits.
                    int colorMap = material.ColorMap & groundMask | climateTints[i];
                    float y = tile.Ground[i];

                    // Emits the vertical faces between this cell and the neighbour at (xx, zz),
                    // along the edge from (ax, az) to (bx, bz), with outward normal (nx, nz). With
                    // strata, each layer gets only the stretches the neighbour leaves uncovered.
                    // Without strata, a single face runs from the neighbour's ground up to this
                    // cell's.
                    void groundWall(int xx, int zz, float ax, float az, float bx, float bz, int nx, int nz)
                    {
                        var neighbour = zz * n + xx;
                        var strata = tile.Layers[i];
                        if (strata != null && strata.Length != 0)
                        {
                            for (int l = 0; l < strata.Length; l++)
                            {
                                var layer = strata[l];
                                // At the tile's outer edge, away from shared water, each stratum shows its whole face.
                                if (step > 1 && (tile.Water[i] == 0 || tile.Water[neighbour] == 0) && (xx == 0 || zz == 0 || xx == 33 || zz == 33))
                                {
                                    lobe(resolve(layer.Block, material), layer.Bottom, layer.Top, layer.Light, l);
                                    continue;
                                }
                                // The walk assumes higher strata come first, and ceiling falls
                                // below each covering neighbour layer. Example: layer 10..20
                                // beside strata 15..25 and 0..5. The first lowers ceiling to 15,
                                // the second ends the walk, and one face 10..15 remains.
                                float ceiling = layer.Top;
                                var beside = tile.Layers[neighbour];
                                if (beside == null || beside.Length == 0)
                                {
                                    // A neighbour without strata covers everything up to its
                                    // ground height. A missing neighbour has height zero, so it
                                    // covers nothing and the whole layer shows.
                                    float floor = Math.Max(layer.Bottom, tile.Ground[neighbour]);
                                    if (ceiling > floor) lobe(resolve(layer.Block, material), floor, ceiling, layer.Light, l);
                                    continue;
                                }
                                foreach (var other in beside)
                                {
                                    // Neighbour layers wholly above the remaining stretch are
                                    // skipped. Once one lies wholly below it, every later one does
                                    // too, so the walk stops.
                                    if (other.Bottom >= ceiling) continue;
                                    if (other.Top <= layer.Bottom) break;
                                    // The part above this neighbour layer is exposed and emitted
                                    // before the ceiling drops to that layer's bottom.
                                    if (ceiling > other.Top) lobe(resolve(layer.Block, material), Math.Max(layer.Bottom, other.Top), ceiling, layer.Light, l);
                                    ceiling = Math.Min(ceiling, other.Bottom);
                                    if (ceiling <= layer.Bottom) break;
                                }
                                if (ceiling > layer.Bottom) lobe(resolve(layer.Block, material), layer.Bottom, ceiling, layer.Light, l);
                            }
                            // A cell with strata never gets the plain ground wall below.
                            return;
                        }
                        float drop = tile.Ground[neighbour];
                        // No wall toward a missing neighbour.
                        if (drop == 0) return;
                        if (step > 1 && (tile.Water[i] == 0 || tile.Water[neighbour] == 0) && (xx == 0 || zz == 0 || xx == 33 || zz == 33))
                            drop = Math.Min(drop, y - Math.Max((float)(step * 2), Math.Abs(y - drop)));
                        if (drop < y) lobe(material, drop, y, tile.Light[i]);

                        // Picks the texture for one face. Soil materials use their top texture
                        // with the side texture passed as underlay; other materials use the face
                        // matching the outward normal.
                        void lobe(HorizonMaterial surface, float bottom, float top, int light, int layerIndex = 0)
                        {
                            var texture = surface.Soil ? surface.Texture : surface.GetFace(nx < 0 ? BlockFacing.WEST : nx > 0 ? BlockFacing.EAST : nz < 0 ? BlockFacing.NORTH : BlockFacing.SOUTH);
                            // The surface's masked low bits, with the cell's climate bits above
                            // them.
                            int tint = surface.ColorMap & groundMask | colorMap & -65536;
                            // Held-light bytes ride the vertices, so each stratum's own glow reaches its cliff instead of only the grass on top lighting it.
                            var lit = Math.Max(light >>> 24, tile.Light[i] >>> 24);
                            light = light & 0xffffff | lit << 24;
                            // Strata walls use their layer index as the wall slot, so equal faces
                            // on the same line and layer merge.
                            wall(texture, tint, ax, az, bx, bz, bottom, top, nx, nz, false, light, layerIndex, false, surface.Soil ? surface.Side : null);
                        }
                    }

                    // Fine steps: flat tops at the exact height, with walls on every side dropping
                    // to the neighbour.
                    if (step <= BlockStep)
                    {
                        // span grows the largest rectangle of unvisited cells that match every
                        // value affecting the look. One quad covers that rectangle, and its cells
                        // are skipped when the loop reaches them.
                        if (!done[i])
                        {
                            (int width, int depth) = span(gridX, gridZ, done, sample => tile.Ground[sample] == tile.Ground[i] && tile.SurfaceBlock[sample] == tile.SurfaceBlock[i] && tile.Material[sample] == tile.Material[i] && climateTints[sample] == climateTints[i] && tile.Light[sample] == tile.Light[i] && lake(sample) == lake(i));
                            quad(mesh, material.Texture, colorMap, left, y, top, left + width * step, y, top, left + width * step, y, top + depth * step, left, y, top + depth * step, 0, 1, 0, false, tile.Light[i], material.Soil ? material.Side : null);
                        }
                        // Each side passes its edge in a fixed corner order, which wall relies on
                        // to find the far end of a run.
                        groundWall(gridX - 1, gridZ, left, top, left, top + step, -1, 0);
                        groundWall(gridX + 1, gridZ, left + step, top + step, left + step, top, 1, 0);
                        groundWall(gridX, gridZ - 1, left + step, top, left, top, 0, -1);
                        groundWall(gridX, gridZ + 1, left, top + step, left + step, top + step, 0, 1);
                        // A lower stratum shows its own top only where a gap separates it from the
                        // layer above. It shows its underside only where a gap separates it from
                        // the layer below.
                        var layers = tile.Layers[i];
                        if (layers != null)
                            for (int layer = 0; layer < layers.Length; layer++)
                            {
                                var block = layers[layer]; var stratum = resolve(block.Block, material);
                                var layerColor = stratum.ColorMap & groundMask | colorMap & -65536;
                                if (layer > 0 && block.Top < layers[layer - 1].Bottom)
                                    quad(meshFor(stratum.Texture.atlasNumber, false), stratum.Texture, layerColor, left, block.Top, top, left + step, block.Top, top, left + step, block.Top, top + step, left, block.Top, top + step, 0, 1, 0, false, block.Light, stratum.Soil ? stratum.Side : null);
                                if (layer + 1 < layers.Length && block.Bottom > layers[layer + 1].Top)
                                {
                                    // The underside takes the light of the layer it faces down
                                    // onto. Soil strata drop their own low color bits here.
                                    var soffit = stratum.GetFace(BlockFacing.DOWN);
                                    quad(meshFor(soffit.atlasNumber, false), soffit, (stratum.Soil ? 0 : stratum.ColorMap & groundMask) | colorMap & -65536, left, block.Bottom, top, left, block.Bottom, top + step, left + step, block.Bottom, top + step, left + step, block.Bottom, top, 0, -1, 0, false, layers[layer + 1].Light);
                                }
                            }
                    }
                    else
                    {
                        // Corner heights go clockwise from (left, top): a at the cell, b one
                        // sample east, c diagonal, d one sample south.
                        float ya = tile.Ground[i], yb = tile.Ground[i + 1], yc = tile.Ground[i + n + 1], yd = tile.Ground[i + n];
                        if (!done[i])
                        {
                            // Level stretches over level parent ground merge into one quad; every other cell is its own sloped facet.
                            if (flatParent && ya == yb && ya == yc && ya == yd && flat(i))
                            {
                                (int width, int depth) = span(gridX, gridZ, done, sample => tile.Ground[sample] == ya && tile.Ground[sample + 1] == ya && tile.Ground[sample + n] == ya && tile.Ground[sample + n + 1] == ya && flat(sample) && tile.SurfaceBlock[sample] == tile.SurfaceBlock[i] && tile.Material[sample] == tile.Material[i] && climateTints[sample] == climateTints[i] && tile.Light[sample] == tile.Light[i] && lake(sample) == lake(i));
                                // Merged level quads still carry morph and the ground flag, so
                                // their corners can move toward the parent heights.
                                quad(mesh, material.Texture, colorMap, left, ya, top, left + width * step, ya, top, left + width * step, ya, top + depth * step, left, ya, top + depth * step, 0, 1, 0, false, tile.Light[i], material.Soil ? material.Side : null, morph, true);
                            }
                            else
                            {
                                // Averages the slope of opposite edges. For a plane, (a + d - b -
                                // c, 2 * step, a + b - c - d) points along its normal. Example:
                                // step 2048 with a = d = 100 and b = c = 0 gives (200, 4096, 0),
                                // leaning toward +x where the ground falls.
                                double horizontal0 = ya + yd - yb - yc;
                                double horizontal1 = ya + yb - yc - yd;
                                double vertical = 2 * step;
                                double magnitude = Math.Sqrt(horizontal0 * horizontal0 + vertical * vertical + horizontal1 * horizontal1);
                                // The facet normal goes into the vertex flags, while the four
                                // per-sample normals give smooth shading in the custom ints.
                                quad(mesh, material.Texture, colorMap, left, ya, top, left + step, yb, top, left + step, yc, top + step, left, yd, top + step, horizontal0 / magnitude, vertical / magnitude, horizontal1 / magnitude, false, tile.Light[i], material.Soil ? material.Side : null, morph, true,
                                    (normals![i], normals[i + 1], normals[i + n + 1], normals[i + n]));
                            }
                        }
                        // Skirts use the side texture when the material has one, together with the
                        // side color map.
                        var soil = material.Side ?? material.Texture;
                        var soilMesh = meshFor(soil.atlasNumber, false);
                        var wallColor = material.SideColorMap & groundMask | colorMap & -65536;
                        // The skirt hangs at least two steps below the cell, deeper where the cell slopes steeply.
                        float extra = Math.Max((float)(step * 2), Math.Max(Math.Abs(ya - yc), Math.Abs(yb - yd)));
                        // Morphed corners move away from their own heights, so the skirt grows by the largest shift.
                        if (morph != null)
                        {
                            // Example: with step 2048 the slope term gives at least 4096, and a
                            // corner morphing from 100 to 94 raises extra to 6 + 4096.
                            float shift = Math.Max(Math.Max(Math.Abs(morph.Height(left, ya, top) - ya), Math.Abs(morph.Height(left + step, yb, top) - yb)), Math.Max(Math.Abs(morph.Height(left + step, yc, top + step) - yc), Math.Abs(morph.Height(left, yd, top + step) - yd)));
                            extra = Math.Max(extra, shift + step * 2);
                        }
                        // Skirts exist only on the tile's outer cells. They are left out where
                        // both the cell and the sample beyond the border hold water.
                        if (gridX == 1 && (tile.Water[i] == 0 || tile.Water[i - 1] == 0))
                            quad(soilMesh, soil, wallColor, left, ya, top, left, yd, top + step, left, yd - extra, top + step, left, ya - extra, top, -1, 0, 0, false, tile.Light[i], null, morph, true);
                        if (gridX == 32 && (tile.Water[i] == 0 || tile.Water[i + 1] == 0))
                            quad(soilMesh, soil, wallColor, left + step, yc, top + step, left + step, yb, top, left + step, yb - extra, top, left + step, yc - extra, top + step, 1, 0, 0, false, tile.Light[i], null, morph, true);
                        if (gridZ == 1 && (tile.Water[i] == 0 || tile.Water[i - n] == 0))
                            quad(soilMesh, soil, wallColor, left + step, yb, top, left, ya, top, left, ya - extra, top, left + step, yb - extra, top, 0, 0, -1, false, tile.Light[i], null, morph, true);
                        if (gridZ == 32 && (tile.Water[i] == 0 || tile.Water[i + n] == 0))
                            quad(soilMesh, soil, wallColor, left, yd, top + step, left + step, yc, top + step, left + step, yc - extra, top + step, left, yd - extra, top + step, 0, 0, 1, false, tile.Light[i], null, morph, true);
                    }
                    // Water is drawn once per merged rectangle of equal level, block, tint and
                    // light, independent of the ground branch above.
                    if (tile.Water[i] > 0 && !water[i])
                    {
                        // materials[6] is the fallback for water blocks with no known material.
                        var liquid = resolve(tile.WaterBlock[i], materials[6]);
                        // Levels are stored in eighths of a block, so 804 gives a surface at
                        // 100.5.
                        var level = tile.Water[i] / 8f;
                        (int width, int depth) = span(gridX, gridZ, water, sample => tile.Water[sample] == tile.Water[i] && tile.WaterBlock[sample] == tile.WaterBlock[i] && climateTints[sample] == climateTints[i] && tile.WaterLight[sample] == tile.WaterLight[i]);
                        var tint = liquid.ColorMap | colorMap & -65536;
                        quad(meshFor(liquid.Texture.atlasNumber, true), liquid.Texture, tint, left, level, top, left + width * step, level, top, left + width * step, level, top + depth * step, left, level, top + depth * step, 0, 1, 0, false, tile.WaterLight[i]);
                    }
                    // Layered vegetation is drawn only when forest tops were not computed. With
                    // forests on at steps of 8 or more, the branches below take over.
                    var plants = tile.Vegetation[i];
                    if (canopyTops == null && plants != null && plants.Length != 0)
                    {
                        for (int layerIndex = 0; layerIndex < plants.Length; layerIndex++)
                        {
                            var layer = plants[layerIndex];
                            var surface = resolve(layer.Block, materials[7]);
                            int tint = surface.ColorMap | climateTints[i];
                            // Leaf layers fill the whole cell; any other layer is drawn as a
                            // one-block square at the cell's corner.
                            int widthStep = surface.Leaves ? step : 1;
                            var visited = vegetated[layerIndex] ??= new bool[HorizonProtocol.Count];
                            // An underside is needed when the layer floats above the ground and
                            // there is no lower layer, or the next lower layer leaves a gap, or it
                            // does not hide this face.
                            var backside = layer.Bottom > y && (layerIndex + 1 == plants.Length || plants[layerIndex + 1].Top < layer.Bottom || !leafHides(surface.Leaves, plants[layerIndex + 1].Block));
                            // Leaves on coarse cells without full cover become a tapered crown
                            // instead of a slab.
                            if (surface.Leaves && reachesLow(i))
                            {
                                // Crown radius follows the square root of cover and never drops
                                // below half a block. Example: step 8 and cover 64 give 4 *
                                // sqrt(0.25), about 2.
                                var radius = Math.Max(0.5f, step * 0.5f * MathF.Sqrt(tile.Cover[i] / 255f));
                                // Hashing world coordinates gives the same crown position
                                // whichever tile or rebuild produces it. The two low nibbles shift
                                // the centre by up to a quarter step each way.
                                var hash = treeHash(key.OriginX + (gridX - 1) * step, key.OriginZ + (gridZ - 1) * step);
                                float cx = left + step * 0.5f + ((hash & 15) / 15f - 0.5f) * step * 0.5f;
                                float cz = top + step * 0.5f + ((hash >> 4 & 15) / 15f - 0.5f) * step * 0.5f;
                                crown(meshFor(surface.Texture.atlasNumber, false, true), surface.Texture, tint, cx, cz, layer.Bottom, layer.Top, radius, layer.Light, backside ? surface.GetFace(BlockFacing.DOWN) : null);
                            }
                            else
                            {
                                // The top is drawn unless the layer above touches it and hides it.
                                // visited stops a merged top from being drawn twice.
                                if ((layerIndex == 0 || plants[layerIndex - 1].Bottom > layer.Top || !leafHides(surface.Leaves, plants[layerIndex - 1].Block)) && !visited[i])
                                {
                                    (int width, int depth) = widthStep >= step ? span(gridX, gridZ, visited, sample =>
                                    {
                                        var samples = tile.Vegetation[sample];
                                        return samples != null && samples.Length > layerIndex && samples[layerIndex].Top == layer.Top && samples[layerIndex].Block == layer.Block && samples[layerIndex].Light == layer.Light && climateTints[sample] == climateTints[i] && (!surface.Leaves || !reachesLow(sample)) && (layerIndex == 0 || samples[layerIndex - 1].Bottom > layer.Top || !leafHides(surface.Leaves, samples[layerIndex - 1].Block));
                                    }) : (1, 1);
                                    quad(meshFor(surface.Texture.atlasNumber, false, surface.Leaves), surface.Texture, tint, left, layer.Top, top, left + width * widthStep, layer.Top, top, left + width * widthStep, layer.Top, top + depth * widthStep, left, layer.Top, top + depth * widthStep, 0, 1, 0, surface.Leaves, layer.Light);
                                }
                                if (backside)
                                {
                                    var soffit = surface.GetFace(BlockFacing.DOWN);
                                    quad(meshFor(soffit.atlasNumber, false, surface.Leaves), soffit, tint, left, layer.Bottom, top, left, layer.Bottom, top + widthStep, left + widthStep, layer.Bottom, top + widthStep, left + widthStep, layer.Bottom, top, 0, -1, 0, surface.Leaves, layer.Light);
                                }
                                void vegetationWall(int neighbour, float ax, float az, float bx, float bz, int nx, int nz)
                                {
                                    // One-block squares are not flush with the neighbour, so their
                                    // walls run from the layer bottom with no clipping. Full-cell
                                    // layers start at the neighbour's ground and are clipped by
                                    // neighbour layers that hide them.
                                    float floor = widthStep < step ? layer.Bottom : Math.Max(layer.Bottom, tile.Ground[neighbour]);
                                    float ceiling = layer.Top;
                                    var samples = widthStep < step ? null : tile.Vegetation[neighbour];
                                    if (samples != null)
                                        foreach (var lower in samples)
                                        {
                                            if (lower.Bottom >= ceiling) continue;
                                            if (!leafHides(surface.Leaves, lower.Block)) continue;
                                            // Neighbour leaves drawn as crowns leave this side
                                            // open.
                                            if (reachesLow(neighbour) && resolve(lower.Block, materials[7]).Leaves) continue;
                                            if (lower.Top <= floor) break;
                                            if (ceiling > lower.Top) lobe(Math.Max(floor, lower.Top), ceiling);
                                            ceiling = Math.Min(ceiling, lower.Bottom);
                                            if (ceiling <= floor) break;
                                        }
                                    if (ceiling > floor) lobe(floor, ceiling);

                                    void lobe(float lo, float hi)
                                    {
                                        var face = surface.GetFace(nx < 0 ? BlockFacing.WEST : nx > 0 ? BlockFacing.EAST : nz < 0 ? BlockFacing.NORTH : BlockFacing.SOUTH);
                                        // One-block squares are emitted directly and never merge.
                                        if (widthStep < step)
                                        {
                                            quad(meshFor(face.atlasNumber, false), face, tint, ax, hi, az, bx, hi, bz, bx, lo, bz, ax, lo, az, nx, 0, nz, false, layer.Light);
                                            return;
                                        }
                                        // Vegetation walls use slots from 9 upward, one per layer.
                                        wall(face, tint, ax, az, bx, bz, lo, hi, nx, nz, surface.Leaves, layer.Light, 9 + layerIndex);
                                    }
                                }
                                vegetationWall(i - 1, left, top, left, top + widthStep, -1, 0);
                                vegetationWall(i + 1, left + widthStep, top + widthStep, left + widthStep, top, 1, 0);
                                vegetationWall(i - n, left + widthStep, top, left, top, 0, -1);
                                vegetationWall(i + n, left, top + widthStep, left + widthStep, top + widthStep, 0, 1);
                            }
                        }
                    }
                    else if (tile.CanopyBlock[i] > 0 && tile.CanopyTop[i] > tile.CanopyBottom[i])
                    {
                        // Explicit canopy stored in the tile; materials[7] is the fallback for
                        // leaves with no known material.
                        var canopyLeaves = resolve(tile.CanopyBlock[i], materials[7]);
                        var canopyMesh = meshFor(canopyLeaves.Texture.atlasNumber, false, true);
                        var canopyTint = canopyLeaves.ColorMap | colorMap & -65536;
                        float canopyTop = tile.CanopyTop[i], canopyBottom = tile.CanopyBottom[i];
                        // Adds a trunk box of radius 0.5 at the cell centre when a trunk block is
                        // given and the canopy floats above the ground. It runs from the ground to
                        // one block into the canopy.
                        if (tile.TrunkBlock[i] > 0 && canopyBottom > y)
                        {
                            var wood = resolve(tile.TrunkBlock[i], material); var side = wood.Side ?? wood.Texture;
                            box(meshFor(side.atlasNumber, false), side, wood.ColorMap | colorMap & -65536, left + step * 0.5f, top + step * 0.5f, y, canopyBottom + 1, 0.5f, false, tile.Light[i]);
                        }
                        // Canopy tops merge across cells with the same block, top, tint and light,
                        // even when their bottoms differ.
                        if (!canopies[i])
                        {
                            (int width, int depth) = span(gridX, gridZ, canopies, sample => tile.CanopyBlock[sample] == tile.CanopyBlock[i] && tile.CanopyTop[sample] == tile.CanopyTop[i] && climateTints[sample] == climateTints[i] && tile.CanopyLight[sample] == tile.CanopyLight[i]);
                            quad(canopyMesh, canopyLeaves.Texture, canopyTint, left, canopyTop, top, left + width * step, canopyTop, top, left + width * step, canopyTop, top + depth * step, left, canopyTop, top + depth * step, 0, 1, 0, true, tile.CanopyLight[i]);
                        }
                        // The full height faces a neighbour with no overlapping canopy; otherwise
                        // only the parts above and below it show. Example: a canopy at 20..30
                        // beside one at 24..28 gives faces 20..24 and 28..30.
                        void canopySkirt(int neighbour, float ax, float az, float bx, float bz, int nx, int nz)
                        {
                            if (tile.CanopyBlock[neighbour] == 0 || tile.CanopyBottom[neighbour] >= canopyTop || tile.CanopyTop[neighbour] <= canopyBottom) { wall(canopyLeaves.Texture, canopyTint, ax, az, bx, bz, canopyBottom, canopyTop, nx, nz, true, tile.CanopyLight[i], 8); return; }
                            var lowest = Math.Min(canopyTop, (float)tile.CanopyBottom[neighbour]);
                            var highest = Math.Max(canopyBottom, (float)tile.CanopyTop[neighbour]);
                            if (lowest > canopyBottom) wall(canopyLeaves.Texture, canopyTint, ax, az, bx, bz, canopyBottom, lowest, nx, nz, true, tile.CanopyLight[i], 8);
                            if (canopyTop > highest) wall(canopyLeaves.Texture, canopyTint, ax, az, bx, bz, highest, canopyTop, nx, nz, true, tile.CanopyLight[i], 8);
                        }
                        canopySkirt(i - 1, left, top, left, top + step, -1, 0);
                        canopySkirt(i + 1, left + step, top + step, left + step, top, 1, 0);
                        canopySkirt(i - n, left + step, top, left, top, 0, -1);
                        canopySkirt(i + n, left, top + step, left + step, top + step, 0, 1);
                    }
                    else if (canopyTops != null && canopyTops[i] > y)
                    {
                        // The low byte of the climate value picks the forest type. Types outside
                        // the table use a default forest built on materials[7].
                        var type = tile.Climate[i] & 0xff;
                        var forest = vegetation != null && type < vegetation.Length ? vegetation[type] : new HorizonForest(materials[7], 10, false, null);
                        var leaves = tile.CanopyBlock[i] > 0 ? resolve(tile.CanopyBlock[i], forest.Material) : forest.Material;
                        var hash = treeHash(key.OriginX + (gridX - 1) * step, key.OriginZ + (gridZ - 1) * step);
                        // Tint carries the same per-tree pick as full crowns in its top bits.
                        var tint = leaves.ColorMap | colorMap & -65536 | (int)(hash >>> 16 & 7) << 13;
                        float canopyTop = canopyTops[i];
                        // Each cell gets its own unmerged top quad at the smoothed height,
                        // carrying the ground flag but no morph.
                        quad(meshFor(leaves.Texture.atlasNumber, false, true), leaves.Texture, tint, left, canopyTop, top, left + step, canopyTop, top, left + step, canopyTop, top + step, left, canopyTop, top + step, 0, 1, 0, true, tile.Light[i], null, null, true);
                        void skirt(int neighbour, float ax, float az, float bx, float bz, int nx, int nz)
                        {
                            // A side shows from the higher of this cell's ground and the
                            // neighbour's forest top, up to this top. A neighbour with no ground
                            // has a top of zero, so the side then reaches the ground.
                            float raised = Math.Max(y, (float)canopyTops![neighbour]);
                            if (raised < canopyTop) wall(leaves.Texture, tint, ax, az, bx, bz, raised, canopyTop, nx, nz, true, tile.Light[i], 8, true);
                        }
                        skirt(i - 1, left, top, left, top + step, -1, 0);
                        skirt(i + 1, left + step, top + step, left + step, top, 1, 0);
                        skirt(i - n, left + step, top, left, top, 0, -1);
                        skirt(i + n, left, top + step, left + step, top + step, 0, 1);
                    }
                    else if (forests && step < 8 && tile.SurfaceBlock[i] == 0 && tile.Water[i] == 0 && tile.Cover[i] > 0)
                    {
                        // World coordinates of the cell. Only cells on a 4-block lattice may hold
                        // a tree, at any of these fine steps.
                        int gx = key.OriginX + (gridX - 1) * step, gz = key.OriginZ + (gridZ - 1) * step;
                        if ((gx & 3) == 0 && (gz & 3) == 0)
                        {
                            uint hash = treeHash(gx, gz);
                            // A second hash over 16-block areas scales cover by 90 to 180 out of
                            // 255, so tree density varies between neighbouring areas. Example:
                            // cover 200 with a factor of 150 gives 117, so a tree stands where
                            // hash % 256 is below 117.
                            int groveCover = (int)(tile.Cover[i] * (90u + treeHash(gx >> 4, gz >> 4) % 91u)) / 255;
                            if (hash % 256 < groveCover)
                            {
                                var type = tile.Climate[i] & 0xff;
                                var forest = vegetation != null && type < vegetation.Length ? vegetation[type] : new HorizonForest(materials[7], 10, false, null);
                                int tint = forest.Material.ColorMap | colorMap & -65536 | (int)(hash >>> 16 & 7) << 13;
                                var family = meshFor(forest.Material.Texture.atlasNumber, false, true);
                                // Height ranges from 0.6 to about 1.42 times the forest height.
                                // Spread and a crown offset of up to two blocks around the 4x4
                                // square's centre come from other hash bits.
                                float height = forest.Height * (0.6f + (hash >> 8 & 31) / 38f);
                                float spread = forest.Conifer ? 1.4f + (hash >> 19 & 15) * 0.08f : 1.8f + (hash >> 19 & 15) * 0.11f;
                                float crownX = left + 2 + ((hash >> 23 & 15) / 7.5f - 1) * 2, crownZ = top + 2 + ((hash >> 27 & 15) / 7.5f - 1) * 2;
                                if (forest.Trunk != null)
                                {
                                    var trunk = forest.Trunk;
                                    var wood = trunk.Side ?? trunk.Texture;
                                    // The trunk reaches the top of the lower crown.
                                    box(meshFor(wood.atlasNumber, false), wood, trunk.ColorMap | colorMap & -65536, crownX, crownZ, y, y + height * 0.72f, 0.4f, false, tile.Light[i]);
                                }
                                // Two stacked crowns: the lower one spans 30% to 72% of the
                                // height, and the upper one sits above it, narrower and slightly
                                // offset. Conifers get the narrower top.
                                crown(family, forest.Material.Texture, tint, crownX, crownZ, y + height * 0.3f, y + height * 0.72f, spread, tile.Light[i]);
                                crown(family, forest.Material.Texture, tint, crownX + ((hash >> 4 & 3) - 1.5f) * spread * 0.12f, crownZ + ((hash >> 6 & 3) - 1.5f) * spread * 0.12f, y + height * 0.72f, y + height, spread * (forest.Conifer ? 0.45f : 0.65f), tile.Light[i]);
                            }
                        }
                    }
                }
            }
        // Trims the oversized initial buffers to the written size before the meshes are handed
        // out.
        foreach (var mesh in meshes.Values)
        {
            mesh.CompactBuffers();
            Array.Resize(ref mesh.Indices, mesh.IndicesCount);
            mesh.IndicesMax = mesh.IndicesCount;
            Array.Resize(ref mesh.CustomInts.Values, mesh.CustomInts.Count);
        }
        return [.. meshes.Select(pair => new HorizonMeshPart(pair.Value, pair.Key.Item1, pair.Key.Item2, pair.Key.Item3))];

        // Water is counted in eighths of a block and ground in blocks, so water above ground * 8
        // means standing water over the cell.
        bool lake(int sample) => tile.Water[sample] > tile.Ground[sample] * 8;

        HorizonMaterial resolve(int id, HorizonMaterial fallback)
        {
            // Ids of zero or less, a missing map and unknown ids all return the fallback.
            if (id <= 0 || blocks == null || !blocks.TryGetValue(id, out var found)) return fallback;
            return found;
        }

        // Grows a rectangle from (x, z): first along x, then whole rows along z, and marks it visited.
        (int, int) span(int x, int z, bool[] visited, Predicate<int> matches)
        {
            // The start cell is not tested, because callers check it themselves. Width grows while
            // the next cell in the row is unvisited and matches; depth then grows by whole rows
            // only. Example: matches at x 1..3 in the first row but only x 1..2 in the next give
            // width 3 and depth 1.
            int width = 1, depth = 1;
            while (x + width <= 32 && !visited[z * n + x + width] && matches(z * n + x + width)) width++;
            while (z + depth <= 32)
            {
                bool fits = true;
                for (int k = 0; k < width; k++)
                {
                    int cell = (z + depth) * n + x + k;
                    if (visited[cell] || !matches(cell)) fits = false;
                }
                if (!fits) break;
                depth++;
            }
            // Marks the whole rectangle, start cell included, so later iterations skip it.
            for (int row = 0; row < depth; row++)
                for (int column = 0; column < width; column++)
                    visited[(z + row) * n + x + column] = true;
            return (width, depth);
        }

        // A wall quad that continues the previous one on the same line with the same look stretches it instead of adding another.
        void wall(TextureAtlasPosition texture, int tint, float ax, float az, float bx, float bz, float bottom, float top, int nx, int nz, bool leaves, int light, int layerIndex, bool ground = false, TextureAtlasPosition? underlay = null)
        {
            var mesh = meshFor(texture.atlasNumber, false, leaves);
            // 4 sides times 33 grid lines times 25 slots; a slot is one side, one line and one
            // layer index.
            walls ??= new WallRun[4 * 33 * 25];
            int side = nx < 0 ? 0 : nx > 0 ? 1 : nz < 0 ? 2 : 3;
            int line = (int)((nx != 0 ? ax : az) / step);
            int slot = (side * 33 + line) * 25 + layerIndex;
            var wallKey = new WallKey(texture, tint, light, bottom, top);
            float start = nx != 0 ? Math.Min(az, bz) : Math.Min(ax, bx);
            float end = nx != 0 ? Math.Max(az, bz) : Math.Max(ax, bx);
            var run = walls[slot];
            // A run is stretched only when its far end equals this quad's start exactly and
            // texture, tint, light and both heights match. Cells go west to east within a row and
            // rows north to south, so north and south walls chain along a row, while west and east
            // walls chain across rows.
            if (run.End == start && run.Key == wallKey)
            {
                // Moves the two vertices at the run's far end. For west and south walls these are
                // the second and third; for east and north walls, the first and fourth, following
                // the corner order the callers pass.
                int axis = nx != 0 ? 2 : 0;
                int first = nx >= 0 && nz <= 0 ? 0 : 1;
                int second = nx < 0 || nz > 0 ? 2 : 3;
                mesh.xyz[(run.Start + first) * 3 + axis] = end;
                mesh.xyz[(run.Start + second) * 3 + axis] = end;
                walls[slot] = new WallRun(wallKey, run.Start, end);
                return;
            }
            // A new run starts at the vertex index the quad is about to take.
            walls[slot] = new WallRun(wallKey, mesh.VerticesCount, end);
            quad(mesh, texture, tint, ax, top, az, bx, top, bz, bx, bottom, bz, ax, bottom, az, nx, 0, nz, leaves, light, underlay, null, ground);
        }

        MeshData meshFor(int atlas, bool water, bool foliage = false)
        {
            if (meshes.TryGetValue((atlas, water, foliage), out var mesh)) return mesh;
            // Initial capacities; the buffers are trimmed to their written size after the build.
            mesh = new MeshData(8192, 12288, false, true, true, true);
            // Per vertex: tint, texture rectangle, underlay rectangle and the packed normals.
            mesh.CustomInts = new CustomMeshDataPartInt(81920)
            {
                InterleaveSizes = [1, 4, 4, 1],
                InterleaveOffsets = [0, 4, 20, 36],
                InterleaveStride = 40
            };
            meshes[(atlas, water, foliage)] = mesh;
            return mesh;
        }

        // Coarse cells without full cover: their leaf layers become crowns and stop hiding
        // neighbour walls.
        bool reachesLow(int sample) => step > 1 && tile.Cover[sample] < 255;

        // Smoothed forest top per sample, border ring included so skirts can read neighbours.
        // Interior samples blur cover with weights 4 at the centre, 2 at the edges and 1 at the
        // corners, over 16. The result maps 0.15..0.6 onto 0..1 and passes through smoothstep.
        // Example: uniform cover 0.375 gives density 0.5 and half the tree height.
        ushort[] forestTops()
        {
            var tops = new ushort[HorizonProtocol.Count];
            for (int j = 0; j < tops.Length; j++)
            {
                if (tile.Ground[j] == 0) continue;
                int x = j % n, z = j / n;
                float density = Math.Clamp(((x == 0 || z == 0 || x == n - 1 || z == n - 1 ? cover(j) : (4f * cover(j) + 2f * (cover(j - 1) + cover(j + 1) + cover(j - n) + cover(j + n)) + cover(j - n - 1) + cover(j - n + 1) + cover(j + n - 1) + cover(j + n + 1)) / 16f) - 0.15f) / 0.45f, 0f, 1f);
                int type = tile.Climate[j] & 0xff;
                // Tree height is the tile's canopy span where one exists, else the forest type's
                // height, else 10.
                int height = tile.CanopyTop[j] > tile.Ground[j] ? tile.CanopyTop[j] - tile.Ground[j] : vegetation != null && type < vegetation.Length ? vegetation[type].Height : 10;
                tops[j] = (ushort)MathF.Round(tile.Ground[j] + height * density * density * (3f - 2f * density));
            }
            return tops;
        }

        // Water samples count as bare.
        float cover(int j) => tile.Water[j] != 0 ? 0f : tile.Cover[j] / 255f;

        // True only when all four corner normals point straight up, which VertexNormals gives only
        // where no neighbour differs in height.
        bool flat(int cell) => normals![cell].Y == 1 && normals[cell + 1].Y == 1 && normals[cell + n].Y == 1 && normals[cell + n + 1].Y == 1;

        // Decides whether a neighbouring layer hides a face. Leaf faces are hidden by anything at
        // step 1 and otherwise only by leaves. Other faces are hidden only by non-leaf layers.
        bool leafHides(bool leafFace, int neighbour) => leafFace ? step == 1 || resolve(neighbour, materials[7]).Leaves : !resolve(neighbour, materials[7]).Leaves;
    }

    static void useSkyLight(int[] light, int skyLight)
    {
        for (int i = 0; i < light.Length; i++)
            if (light[i] == estimatedLight) light[i] = skyLight;
    }

    /// <summary>
    /// A deterministic integer hash of world coordinates, so the same position always gives the
    /// same tree choices. The unsigned shift folds high bits down before the final multiply.
    /// </summary>
    static uint treeHash(int x, int z) { int h = x * 73856093 ^ z * 19349663; return (uint)((h ^ h >>> 13) * 1274126177); }

    // An axis-aligned box: top face and four sides, no bottom.
    static void box(MeshData mesh, TextureAtlasPosition texture, int tint, float x, float z, float bottom, float top, float radius, bool leaves = true, int light = estimatedLight)
    {
        // Faces in order top, north, south, west and east, each with its axis normal; radius is
        // half the width.
        quad(mesh, texture, tint, x - radius, top, z - radius, x + radius, top, z - radius, x + radius, top, z + radius, x - radius, top, z + radius, 0, 1, 0, leaves, light);
        quad(mesh, texture, tint, x + radius, top, z - radius, x - radius, top, z - radius, x - radius, bottom, z - radius, x + radius, bottom, z - radius, 0, 0, -1, leaves, light);
        quad(mesh, texture, tint, x - radius, top, z + radius, x + radius, top, z + radius, x + radius, bottom, z + radius, x - radius, bottom, z + radius, 0, 0, 1, leaves, light);
        quad(mesh, texture, tint, x - radius, top, z - radius, x - radius, top, z + radius, x - radius, bottom, z + radius, x - radius, bottom, z - radius, -1, 0, 0, leaves, light);
        quad(mesh, texture, tint, x + radius, top, z + radius, x + radius, top, z - radius, x + radius, bottom, z - radius, x + radius, bottom, z + radius, 1, 0, 0, leaves, light);
    }

    // A tapered crown: a smaller top, four sloping sides, an optional underside and two crossed planes through the middle.
    static void crown(MeshData mesh, TextureAtlasPosition texture, int tint, float x, float z, float bottom, float top, float radius, int light = estimatedLight, TextureAtlasPosition? underside = null)
    {
        // The top is three quarters of the base width. Height is kept at least 0.5 so slope stays
        // finite, and slope becomes the y part of each side's normal. Example: radius 2 and height
        // 4 give a top half-width of 1.5 and slope 0.125.
        float upper = radius * 0.75f;
        float height = Math.Max(top - bottom, 0.5f), slope = (radius - upper) / height;
        quad(mesh, texture, tint, x - upper, top, z - upper, x + upper, top, z - upper, x + upper, top, z + upper, x - upper, top, z + upper, 0, 1, 0, true, light);
        quad(mesh, texture, tint, x + upper, top, z - upper, x - upper, top, z - upper, x - radius, bottom, z - radius, x + radius, bottom, z - radius, 0, slope, -1, true, light);
        quad(mesh, texture, tint, x - upper, top, z + upper, x + upper, top, z + upper, x + radius, bottom, z + radius, x - radius, bottom, z + radius, 0, slope, 1, true, light);
        quad(mesh, texture, tint, x - upper, top, z - upper, x - upper, top, z + upper, x - radius, bottom, z + radius, x - radius, bottom, z - radius, -1, slope, 0, true, light);
        quad(mesh, texture, tint, x + upper, top, z + upper, x + upper, top, z - upper, x + radius, bottom, z - radius, x + radius, bottom, z + radius, 1, slope, 0, true, light);
        if (underside != null)
            quad(mesh, underside, tint, x - radius, bottom, z - radius, x - radius, bottom, z + radius, x + radius, bottom, z + radius, x + radius, bottom, z - radius, 0, -1, 0, true, light);
        // The crossed planes reach 1.3 times the radius and run from 15% up the crown to 10% above
        // its top. One lies along constant z and the other along constant x.
        float drape = radius * 1.3f, dropBottom = bottom + height * 0.15f, dropTop = top + height * 0.1f;
        quad(mesh, texture, tint, x + drape, dropTop, z, x - drape, dropTop, z, x - drape, dropBottom, z, x + drape, dropBottom, z, 0, 0, -1, true, light);
        quad(mesh, texture, tint, x, dropTop, z - drape, x, dropTop, z + drape, x, dropBottom, z + drape, x, dropBottom, z - drape, -1, 0, 0, true, light);
    }

    static void quad(MeshData mesh, TextureAtlasPosition texture, int tint, float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz, float dx, float dy, float dz, double nx, double ny, double nz, bool leaves = false, int light = estimatedLight, TextureAtlasPosition? underlay = null, HorizonMorph? morph = null, bool ground = false, (Vector3 a, Vector3 b, Vector3 c, Vector3 d)? normals = null)
    {
        // Index of the first new vertex; the indices and custom data below are placed relative to
        // it.
        int start = mesh.VerticesCount;
        // Flags hold the packed facet normal, the leaves bits and the morph ground flag.
        int flags = VertexFlags.PackNormal(nx, ny, nz) | (leaves ? 0x6000000 : 0) | (ground ? HorizonMorph.GroundFlag : 0);
        // Corners map onto the texture rectangle as a (x1, y1), b (x2, y1), c (x2, y2), d (x1,
        // y2).
        mesh.AddVertexWithFlags(ax, ay, az, texture.x1, texture.y1, light, flags);
        mesh.AddVertexWithFlags(bx, by, bz, texture.x2, texture.y1, light, flags);
        mesh.AddVertexWithFlags(cx, cy, cz, texture.x2, texture.y2, light, flags);
        mesh.AddVertexWithFlags(dx, dy, dz, texture.x1, texture.y2, light, flags);
        if (morph != null && mesh.CustomFloats == null)
        {
            // An earlier quad on this mesh without a morph kept its true heights, so drape those back in before going per-vertex.
            mesh.CustomFloats = new CustomMeshDataPartFloat();
            for (int i = 0; i < start; i++) mesh.CustomFloats.Add(mesh.xyz[i * 3 + 1]);
        }
        // Once a mesh has custom floats, every later quad adds one per vertex: the morph's target
        // height, or the vertex's own height when there is no morph.
        if (mesh.CustomFloats != null)
            for (int i = start; i < start + 4; i++)
                mesh.CustomFloats.Add(morph?.Height(mesh.xyz[i * 3], mesh.xyz[i * 3 + 1], mesh.xyz[i * 3 + 2]) ?? mesh.xyz[i * 3 + 1]);
        // Ten ints per vertex, matching the layout set in meshFor.
        for (int i = 0; i < 4; i++)
        {
            mesh.CustomInts.Add(tint);
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(texture.x1));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(texture.y1));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(texture.x2));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(texture.y2));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(underlay?.x1 ?? 0));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(underlay?.y1 ?? 0));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(underlay?.x2 ?? 0));
            mesh.CustomInts.Add(BitConverter.SingleToInt32Bits(underlay?.y2 ?? 0));
            // The corner's own normal when given, else the facet normal; the morph's normal rides in the upper half.
            var corner = normals is { } corners ? i == 0 ? corners.a : i == 1 ? corners.b : i == 2 ? corners.c : corners.d : new Vector3((float)nx, (float)ny, (float)nz);
            // The low 16 bits carry the shading normal. The upper 16 carry the morph's normal when
            // a sloped facet has both corner normals and a morph, and otherwise repeat the shading
            // normal.
            int facet = Octahedral(corner), vertex = start + i;
            var vertical = normals != null && morph != null ? morph.Normal(mesh.xyz[vertex * 3], mesh.xyz[vertex * 3 + 2]) : corner;
            mesh.CustomInts.Add(facet | Octahedral(vertical) << 16);
        }
        // Two triangles: a-c-b and a-d-c.
        mesh.AddIndices(start, start + 2, start + 1, start, start + 3, start + 2);
    }

    // Per-sample normals from central differences, treating missing neighbours as level.
    public static Vector3[] VertexNormals(ushort[] heights, int step)
    {
        const int sampled = HorizonProtocol.Samples;
        var normals = new Vector3[sampled * sampled];
        // Covers samples 1 to 33, so every corner of the 32 cells, far edges included, has a
        // normal.
        for (int z = 1; z <= 33; z++)
            for (int x = 1; x <= 33; x++)
            {
                int i = z * sampled + x;
                // Left minus right and north minus south make the normal lean toward lower ground,
                // and a zero neighbour is replaced by the sample's own height. The vertical 2 *
                // step matches the two-step span of these differences.
                float derivativeX = (heights[i - 1] == 0 ? heights[i] : heights[i - 1]) - (heights[i + 1] == 0 ? heights[i] : heights[i + 1]);
                float derivativeZ = (heights[i - sampled] == 0 ? heights[i] : heights[i - sampled]) - (heights[i + sampled] == 0 ? heights[i] : heights[i + sampled]);
                normals[i] = Vector3.Normalize(new Vector3(derivativeX, 2f * step, derivativeZ));
            }
        return normals;
    }

    // Octahedral encoding: maps the upper hemisphere onto a square and folds the lower one under it, eight bits per axis.
    public static int Octahedral(Vector3 normal)
    {
        // Dividing by the L1 length makes |u| + |v| + |y| equal 1.
        float sum = Math.Abs(normal.X) + Math.Abs(normal.Y) + Math.Abs(normal.Z);
        float u = normal.X / sum, v = normal.Z / sum;
        if (normal.Y < 0)
        {
            // Downward normals are reflected across the square's diagonals, so the lower
            // hemisphere fills the corners.
            float folded = (1 - Math.Abs(v)) * (u >= 0 ? 1 : -1);
            v = (1 - Math.Abs(u)) * (v >= 0 ? 1 : -1);
            u = folded;
        }
        // Each axis becomes 0..255, with u in bits 0-7 and v in bits 8-15. Example: straight up
        // gives u = v = 0, and 127.5 rounds to 128 in both bytes.
        return (int)MathF.Round((u * 0.5f + 0.5f) * 255) | (int)MathF.Round((v * 0.5f + 0.5f) * 255) << 8;
    }

    /// <summary>
    /// Everything that must match for two wall quads to merge; the heights are compared exactly.
    /// </summary>
    readonly record struct WallKey(TextureAtlasPosition Texture, int Tint, int Light, float Bottom, float Top);

    // The last wall quad in a slot, so the next matching one along the same line can stretch it.
    readonly record struct WallRun(WallKey Key, int Start, float End);
}
