/*
 * Calls OpenGL functions that the client API does not expose. Each entry point is resolved by name
 * through GLFW on first use and its address is cached in a static field. Every wrapper casts that
 * address to an unmanaged function pointer and calls it directly, so these methods need a current
 * GL context on the calling thread and throw InvalidOperationException when a function cannot be
 * resolved. The setup helpers reset the texture bindings they touch to 0 afterwards. The file also
 * holds records that pair atlas texture positions with colour maps and shape flags.
 */
using System;

using Vintagestory.API.Client;

using OpenTK.Windowing.GraphicsLibraryFramework;

namespace BravaNix.Horizons;

public static class HorizonGl {
  /// <summary>
  /// These are the numeric values of the OpenGL enums the wrappers use, passed straight to the
  /// driver.
  /// </summary>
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
  public const int Texture2D = 0x0DE1;
  public const int TextureCompareMode = 0x884C;
  public const int TextureCompareFunc = 0x884D;
  public const int CompareRefToTexture = 0x884E;
  public const int Lequal = 0x0203;

  /// <summary>
  /// Holds one cached entry point per wrapped function; zero means the function is not resolved
  /// yet.
  /// </summary>
  private static nint genVertexArrays, genBuffers, genTextures, bindVertexArray, bindBuffer, bufferData,
    bufferSubData, vertexAttribPointer, vertexAttribIPointer, enableVertexAttribArray, bindTexture, texBuffer,
    activeTexture, getIntegerv, multiDrawElementsBaseVertex, deleteVertexArrays, deleteBuffers, deleteTextures,
    isEnabled, enable, disable, texParameteri;

  public static unsafe int GenVertexArray() {
    int id;
    ((delegate* unmanaged<int, int*, void>)entry(ref genVertexArrays, "glGenVertexArrays"))(1, &id);
    return id;
  }

  public static unsafe int GenBuffer() {
    int id;
    ((delegate* unmanaged<int, int*, void>)entry(ref genBuffers, "glGenBuffers"))(1, &id);
    return id;
  }

  public static unsafe void BindVertexArray(int vao) {
    ((delegate* unmanaged<int, void>)entry(ref bindVertexArray, "glBindVertexArray"))(vao);
  }

  public static unsafe void BindBuffer(int target, int buffer) {
    ((delegate* unmanaged<int, int, void>)entry(ref bindBuffer, "glBindBuffer"))(target, buffer);
  }

  /// <summary>
  /// Passing null data allocates size bytes with undefined contents, to be filled later through
  /// BufferSubData.
  /// </summary>
  public static unsafe void BufferData(int target, nint size, int usage) {
    ((delegate* unmanaged<int, nint, void*, int, void>)entry(ref bufferData, "glBufferData"))(target, size, null, usage);
  }

  /// <summary>
  /// Size is in bytes, four per int, so 6 indices upload 24 bytes; the array is pinned only for the
  /// duration of the call.
  /// </summary>
  public static unsafe void BufferData(int target, int[] data, int usage) {
    fixed (int* values = data) {
      ((delegate* unmanaged<int, nint, void*, int, void>)entry(ref bufferData, "glBufferData"))(
        target, (nint)data.Length * 4, values, usage);
    }
  }

  /// <summary>
  /// Offset is a byte offset into the buffer bound to target, and data.Length bytes are written
  /// from there.
  /// </summary>
  public static unsafe void BufferSubData(int target, long offset, ReadOnlySpan<byte> data) {
    fixed (byte* bytes = data) {
      ((delegate* unmanaged<int, nint, nint, void*, void>)entry(ref bufferSubData, "glBufferSubData"))(
        target, (nint)offset, data.Length, bytes);
    }
  }

  /// <summary>Points attribute index into the bound array buffer and enables it.</summary>
  public static unsafe void VertexAttribPointer(int index, int size, int type, bool normalized, int stride, int offset) {
    ((delegate* unmanaged<int, int, int, byte, int, void*, void>)entry(ref vertexAttribPointer, "glVertexAttribPointer"))(
      index, size, type, normalized ? (byte)1 : (byte)0, stride, (void*)offset);
    enableAttribute(index);
  }

  /// <summary>
  /// Attributes set this way reach the shader as integers with no conversion to float; offset is a
  /// byte offset into the bound array buffer.
  /// </summary>
  public static unsafe void VertexAttribIPointer(int index, int size, int type, int stride, int offset) {
    ((delegate* unmanaged<int, int, int, int, void*, void>)entry(ref vertexAttribIPointer, "glVertexAttribIPointer"))(
      index, size, type, stride, (void*)offset);
    enableAttribute(index);
  }

  /// <summary>Creates a buffer of the given size and a buffer texture reading it in internalFormat.</summary>
  public static unsafe (int Texture, int Buffer) GenBufferTexture(int internalFormat, int bytes) {
    // The buffer is bound only long enough to allocate it and is then attached to the new texture.
    // Binding 0 afterwards leaves nothing bound to the buffer-texture target.
    int buffer = GenBuffer(), texture;
    BindBuffer(TextureBuffer, buffer);
    BufferData(TextureBuffer, bytes, DynamicDraw);
    BindBuffer(TextureBuffer, 0);
    ((delegate* unmanaged<int, int*, void>)entry(ref genTextures, "glGenTextures"))(1, &texture);
    bindTextureTo(TextureBuffer, texture);
    ((delegate* unmanaged<int, int, int, void>)entry(ref texBuffer, "glTexBuffer"))(TextureBuffer, internalFormat, buffer);
    bindTextureTo(TextureBuffer, 0);
    return (texture, buffer);
  }

  /// <summary>
  /// Binds quadTexture to firstUnit and pageTexture to the unit after it, then makes the
  /// previously active unit active again.
  /// </summary>
  public static unsafe void BindBufferTextures(int firstUnit, int quadTexture, int pageTexture) {
    // The active unit is read first so it can be restored at the end; both textures stay bound on
    // their units after the call.
    int previous;
    ((delegate* unmanaged<int, int*, void>)entry(ref getIntegerv, "glGetIntegerv"))(ActiveTexture, &previous);
    var select = (delegate* unmanaged<int, void>)entry(ref activeTexture, "glActiveTexture");
    select(Texture0 + firstUnit);
    bindTextureTo(TextureBuffer, quadTexture);
    select(Texture0 + firstUnit + 1);
    bindTextureTo(TextureBuffer, pageTexture);
    select(previous);
  }

  /// <summary>Triangles with unsigned int indices from the bound vertex array's element buffer.</summary>
  public static unsafe void MultiDrawElementsBaseVertex(int[] counts, nint[] offsets, int drawCount, int[] baseVertices) {
    // Counts give the indices per draw, offsets are byte offsets into the element buffer, and each
    // base vertex is added to that draw's indices. Every array must hold at least drawCount
    // entries.
    fixed (int* sizes = counts, bases = baseVertices) {
      fixed (nint* starts = offsets) {
        ((delegate* unmanaged<int, int*, int, void**, int, int*, void>)entry(
          ref multiDrawElementsBaseVertex, "glMultiDrawElementsBaseVertex"))(
          Triangles, sizes, UnsignedInt, (void**)starts, drawCount, bases);
      }
    }
  }

  public static unsafe void DeleteVertexArray(int vao) {
    ((delegate* unmanaged<int, int*, void>)entry(ref deleteVertexArrays, "glDeleteVertexArrays"))(1, &vao);
  }

  public static unsafe void DeleteBuffer(int buffer) {
    ((delegate* unmanaged<int, int*, void>)entry(ref deleteBuffers, "glDeleteBuffers"))(1, &buffer);
  }

  public static unsafe void DeleteTexture(int texture) {
    ((delegate* unmanaged<int, int*, void>)entry(ref deleteTextures, "glDeleteTextures"))(1, &texture);
  }

  public static unsafe bool IsEnabled(int cap) {
    return ((delegate* unmanaged<int, byte>)entry(ref isEnabled, "glIsEnabled"))(cap) != 0;
  }

  /// <summary>
  /// Turns a capability on or off; IsEnabled can read the earlier state so a caller can put it
  /// back.
  /// </summary>
  public static unsafe void SetCapability(int cap, bool enable) {
    if (enable) {
      ((delegate* unmanaged<int, void>)entry(ref HorizonGl.enable, "glEnable"))(cap);
    } else {
      ((delegate* unmanaged<int, void>)entry(ref disable, "glDisable"))(cap);
    }
  }

  /// <summary>Makes the depth texture compare against the reference depth (LEQUAL) when sampled.</summary>
  public static unsafe void SetDepthCompare(int depthTextureId) {
    var parameter = (delegate* unmanaged<int, int, int, void>)entry(ref texParameteri, "glTexParameteri");
    // With compare mode set, sampling through a shadow sampler returns a comparison result instead
    // of the raw depth value.
    bindTextureTo(Texture2D, depthTextureId);
    parameter(Texture2D, TextureCompareMode, CompareRefToTexture);
    parameter(Texture2D, TextureCompareFunc, Lequal);
    bindTextureTo(Texture2D, 0);
  }

  private static unsafe void enableAttribute(int index) {
    ((delegate* unmanaged<int, void>)entry(ref enableVertexAttribArray, "glEnableVertexAttribArray"))(index);
  }

  private static unsafe void bindTextureTo(int target, int texture) {
    ((delegate* unmanaged<int, int, void>)entry(ref bindTexture, "glBindTexture"))(target, texture);
  }

  /// <summary>
  /// Resolves the address on the first call and stores it in the given field, so later calls skip
  /// the lookup.
  /// </summary>
  private static nint entry(ref nint slot, string name) {
    return slot != 0 ? slot : slot = address(name);
  }

  private static nint address(string name) {

    // GLFW returns zero for a name it cannot resolve, and that zero is turned into an exception
    // naming the function.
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
  /// Faces is indexed by BlockFacing.Index. A missing array or a null entry falls back to Side, and
  /// then to Texture.
  /// </summary>
  public TextureAtlasPosition GetFace(Vintagestory.API.MathTools.BlockFacing face)
      => Faces?[face.Index] ?? Side ?? Texture;
}

/// <summary>
/// Pairs a foliage material with a height, a conifer flag and an optional trunk material.
/// </summary>
public sealed record HorizonForest(
    HorizonMaterial Material,
    int Height,
    bool Conifer,
    HorizonMaterial Trunk = null);
