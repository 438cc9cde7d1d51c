using Vintagestory.API.Client;

namespace BravaNix.Horizons;

/// <summary>One mesh part: geometry plus an atlas tag and water and foliage flags.</summary>
public sealed record HorizonMeshPart(MeshData Mesh, int Atlas, bool Water, bool Foliage = false);
