using System;

using Vintagestory.API.Client;

using OpenTK.Windowing.GraphicsLibraryFramework;

namespace BravaNix.Horizons;

/// <summary>
/// Raw OpenGL enum values, kept as plain ints so they can be passed directly to entry points
/// resolved by name at runtime.
/// </summary>
public static class HorizonGl {
  public const int ArrayBuffer = 0x8892;
  public const int ElementArrayBuffer = 0x8893;
  public const int DynamicDraw = 0x88E8;
  public const int StaticDraw = 0x88E4;
  public const int Float = 0x1406;
  public const int UnsignedByte = 0x1401;
  public const int UnsignedShort = 0x1403;
  public const int Int = 0x1404;
  public const int UnsignedInt = 0x1405;
  public const int Triangles = 0x0004;
  public const int TextureBuffer = 0x8C2A;
  public const int Rgba32ui = 0x8D70;
  public const int R32ui = 0x8236;
  public const int Rgba32f = 0x8814;
  public const int Texture0 = 0x84C0;
  public const int ActiveTexture = 0x84E0;
  public const int TextureBindingBuffer = 0x8C2C;

  /// <summary>
  /// Throws rather than returning zero, so a missing entry point fails here by name instead of
  /// later through a null function pointer.
  /// </summary>
  private static nint address(string name) {

    nint result = GLFW.GetProcAddress(name);

    return result == 0
      ? throw new InvalidOperationException("OpenGL function " + name + " is unavailable.")
      : result;
  }
}

public sealed record HorizonMaterial(
    TextureAtlasPosition Texture,
    int ColorMap,
    TextureAtlasPosition Side = null,
    int SideColorMap = 0,
    bool Soil = false,
    TextureAtlasPosition[] Faces = null,
    bool Leaves = false) {

  /// <summary>
  /// Lookup order is per-face texture, then Side, then Texture. When Faces is set it must be
  /// indexable by every BlockFacing.Index.
  /// </summary>
  public TextureAtlasPosition GetFace(Vintagestory.API.MathTools.BlockFacing face)
      => Faces?[face.Index] ?? Side ?? Texture;
}

public sealed record HorizonForest(
    HorizonMaterial Material,
    int Height,
    bool Conifer,
    HorizonMaterial Trunk = null);
