// Stand-in for the game: its OpenGL driver, kept in memory (objects, bindings, draws and errors; no window, no pixels).
using System.Runtime.InteropServices;

namespace Vintagestory.Client.NoObf;

/// <summary>Draw calls and triangles counted for one (stage, framebuffer).</summary>
public sealed class GlDrawCount {
  public int Calls;
  public long Triangles;
  /// <summary>The viewport at the last draw.</summary>
  public (int Width, int Height) Viewport;
}

/// <summary>
/// One object table for the GL entry points that GLFW.GetProcAddress hands out and for the game's own
/// textures, framebuffers and meshes. Main thread only.
/// </summary>
public static unsafe class GlStandIn {
  public const int InvalidEnum = 0x0500, InvalidValue = 0x0501, InvalidOperation = 0x0502;
  const int arrayBuffer = 0x8892, elementBuffer = 0x8893, textureBuffer = 0x8C2A, texture2D = 0x0DE1;
  const int texture0 = 0x84C0, units = 32, maxAttributes = 16;

  sealed class Buffer { public byte[] Data = []; }
  sealed class Attribute { public int Buffer, Size, Type, Stride, Offset; public bool Enabled; }
  sealed class VertexArray { public readonly Attribute[] Attributes = new Attribute[maxAttributes]; public int Elements; }
  sealed class Texture { public int Target, Width, Height, Buffer, Format; public readonly Dictionary<int, int> Parameters = new(); }
  sealed class Framebuffer { public int Width, Height, DepthTexture; }
  sealed class Mesh { public int Vertices, Indices; }

  static readonly Dictionary<int, object> objects = new() { [0] = new VertexArray() };
  static readonly Dictionary<int, int> buffers = new();
  static readonly Dictionary<(int Unit, int Target), int> textures = new();
  static int nextId, vertexArray, activeUnit;

  /// <summary>Errors in the order they were raised, with the GL function that raised them.</summary>
  public static readonly List<(int Code, string Function)> Errors = new();
  public static readonly Dictionary<(string Stage, int Framebuffer), GlDrawCount> Draws = new();
  public static readonly HashSet<int> Capabilities = new();
  public static string Stage { get; set; } = "None";
  public static int CurrentFramebuffer { get; private set; }
  public static (int Width, int Height) Viewport { get; set; }

  /// <summary>Clears the errors and draw counts; objects stay.</summary>
  public static void Reset() {
    Errors.Clear();
    Draws.Clear();
  }

  public static bool Exists(int id) => id != 0 && objects.ContainsKey(id);
  public static int ObjectCount => objects.Count - 1;
  public static int BoundTexture(int unit, int target) => textures.GetValueOrDefault((unit, target));

  public static int GenTexture(int width, int height) => add(new Texture { Target = texture2D, Width = width, Height = height });

  public static void TexImage(int id, int width, int height) {
    if (get<Texture>(id) is { } texture) {
      (texture.Width, texture.Height) = (width, height);
    } else {
      RecordError(InvalidOperation, "TexImage");
    }
  }

  public static void DeleteTexture(int id) => remove<Texture>(id, "DeleteTexture");

  /// <summary>Binds a 2D texture (0 unbinds) to a unit, as a shader's sampler binding does.</summary>
  public static void BindTexture2D(int unit, int id) => bindTexture(unit, texture2D, id, "BindTexture2D");

  public static int GenFramebuffer(int width, int height, int depthTextureId) {
    if (depthTextureId != 0 && get<Texture>(depthTextureId) == null) {
      RecordError(InvalidOperation, "GenFramebuffer");
    }
    return add(new Framebuffer { Width = width, Height = height, DepthTexture = depthTextureId });
  }

  public static void BindFramebuffer(int id) {
    if (id == 0 || get<Framebuffer>(id) != null) {
      CurrentFramebuffer = id;
    } else {
      RecordError(InvalidOperation, "BindFramebuffer");
    }
  }

  public static void DeleteFramebuffer(int id) {
    remove<Framebuffer>(id, "DeleteFramebuffer");
    if (CurrentFramebuffer == id) {
      CurrentFramebuffer = 0;
    }
  }

  public static int UploadMesh(int vertexCount, int indexCount) => add(new Mesh { Vertices = vertexCount, Indices = indexCount });

  public static void DrawMesh(int id) {
    if (get<Mesh>(id) is { } mesh) {
      count(1, mesh.Indices / 3);
    } else {
      RecordError(InvalidOperation, "DrawMesh");
    }
  }

  public static void DeleteMesh(int id) => remove<Mesh>(id, "DeleteMesh");

  /// <summary>The entry point named, or 0.</summary>
  public static nint Entry(string name) => name switch {
    "glGenVertexArrays" or "glGenBuffers" or "glGenTextures" => (nint)(delegate* unmanaged<int, int*, void>)&genObjects,
    "glDeleteVertexArrays" => (nint)(delegate* unmanaged<int, int*, void>)&deleteVertexArrays,
    "glDeleteBuffers" => (nint)(delegate* unmanaged<int, int*, void>)&deleteBuffers,
    "glDeleteTextures" => (nint)(delegate* unmanaged<int, int*, void>)&deleteTextures,
    "glBindVertexArray" => (nint)(delegate* unmanaged<int, void>)&bindVertexArray,
    "glBindBuffer" => (nint)(delegate* unmanaged<int, int, void>)&bindBuffer,
    "glBufferData" => (nint)(delegate* unmanaged<int, nint, void*, int, void>)&bufferData,
    "glBufferSubData" => (nint)(delegate* unmanaged<int, nint, nint, void*, void>)&bufferSubData,
    "glVertexAttribPointer" => (nint)(delegate* unmanaged<int, int, int, byte, int, void*, void>)&vertexAttribPointer,
    "glVertexAttribIPointer" => (nint)(delegate* unmanaged<int, int, int, int, void*, void>)&vertexAttribIPointer,
    "glEnableVertexAttribArray" => (nint)(delegate* unmanaged<int, void>)&enableVertexAttribArray,
    "glActiveTexture" => (nint)(delegate* unmanaged<int, void>)&activeTexture,
    "glBindTexture" => (nint)(delegate* unmanaged<int, int, void>)&glBindTexture,
    "glTexBuffer" => (nint)(delegate* unmanaged<int, int, int, void>)&texBuffer,
    "glTexParameteri" => (nint)(delegate* unmanaged<int, int, int, void>)&texParameteri,
    "glGetIntegerv" => (nint)(delegate* unmanaged<int, int*, void>)&getIntegerv,
    "glIsEnabled" => (nint)(delegate* unmanaged<int, byte>)&isEnabled,
    "glEnable" => (nint)(delegate* unmanaged<int, void>)&enable,
    "glDisable" => (nint)(delegate* unmanaged<int, void>)&disable,
    "glMultiDrawElementsBaseVertex" => (nint)(delegate* unmanaged<int, int*, int, void**, int, int*, void>)&multiDrawElementsBaseVertex,
    _ => 0,
  };

  static int add(object item) {
    objects[++nextId] = item;
    return nextId;
  }

  static T get<T>(int id) where T : class => id != 0 && objects.TryGetValue(id, out var item) ? item as T : null;

  /// <summary>Records an error; the game's own GL use raises them here too (e.g. using a program that did not link).</summary>
  public static void RecordError(int code, string function) => Errors.Add((code, function));

  static void count(int calls, long triangles) {
    var key = (ShaderProgramBase.Current?.Uniforms.GetValueOrDefault("detailPass") is 1f ? Stage + " detail" : Stage, CurrentFramebuffer);
    if (!Draws.TryGetValue(key, out var counts)) {
      Draws[key] = counts = new GlDrawCount();
    }
    counts.Calls += calls;
    counts.Triangles += triangles;
    counts.Viewport = Viewport;
  }

  /// <summary>Deleting 0 is ignored; deleting anything but a live object of the kind is an error.</summary>
  static void remove<T>(int id, string function) where T : class {
    if (id == 0) {
      return;
    }
    // Real glDelete* calls silently ignore names that are not live objects of their kind; this
    // stub records INVALID_VALUE for them instead.
    if (!objects.TryGetValue(id, out var item) || item is not (T or Unnamed)) {
      RecordError(InvalidValue, function);
      return;
    }
    objects.Remove(id);
    foreach (var (key, bound) in buffers.ToArray()) {
      if (bound == id) buffers.Remove(key);
    }
    foreach (var (key, bound) in textures.ToArray()) {
      if (bound == id) textures.Remove(key);
    }
    if (vertexArray == id) {
      vertexArray = 0;
    }
  }

  static void deleteAll<T>(int n, int* ids, string function) where T : class {
    for (var i = 0; i < n; i++) {
      remove<T>(ids[i], function);
    }
  }

  /// <summary>Names of every kind come from one table; each is created at once (buffer, texture or vertex array by first use).</summary>
  [UnmanagedCallersOnly]
  static void genObjects(int n, int* ids) {
    // Real OpenGL keeps a separate name space for each kind of object, so a buffer and a texture
    // there may have the same number; in this stub every generated name is unique across all
    // kinds.
    for (var i = 0; i < n; i++) {
      ids[i] = add(new Unnamed());
    }
  }

  /// <summary>A generated name whose kind is fixed by its first bind.</summary>
  sealed class Unnamed { }

  static T claim<T>(int id) where T : class, new() {
    if (id == 0 || !objects.TryGetValue(id, out var item)) {
      return null;
    }
    if (item is Unnamed) {
      objects[id] = item = new T();
    }
    return item as T;
  }

  [UnmanagedCallersOnly]
  static void deleteVertexArrays(int n, int* ids) => deleteAll<VertexArray>(n, ids, "glDeleteVertexArrays");

  [UnmanagedCallersOnly]
  static void deleteBuffers(int n, int* ids) => deleteAll<Buffer>(n, ids, "glDeleteBuffers");

  [UnmanagedCallersOnly]
  static void deleteTextures(int n, int* ids) => deleteAll<Texture>(n, ids, "glDeleteTextures");

  [UnmanagedCallersOnly]
  static void bindVertexArray(int id) {
    if (id == 0 || claim<VertexArray>(id) != null) {
      vertexArray = id;
    } else {
      RecordError(InvalidOperation, "glBindVertexArray");
    }
  }

  [UnmanagedCallersOnly]
  static void bindBuffer(int target, int id) {
    if (target != arrayBuffer && target != elementBuffer && target != textureBuffer) {
      RecordError(InvalidEnum, "glBindBuffer");
    } else if (id != 0 && claim<Buffer>(id) == null) {
      RecordError(InvalidValue, "glBindBuffer");
    } else if (target == elementBuffer) {
      ((VertexArray)objects[vertexArray]).Elements = id;
    } else {
      buffers[target] = id;
    }
  }

  static Buffer bound(int target) {
    var id = target == elementBuffer ? ((VertexArray)objects[vertexArray]).Elements : buffers.GetValueOrDefault(target);
    return get<Buffer>(id);
  }

  [UnmanagedCallersOnly]
  static void bufferData(int target, nint size, void* data, int usage) {
    // The usage argument is never checked, and an unknown target ends here as INVALID_OPERATION;
    // real glBufferData raises INVALID_ENUM for a bad usage or target.
    var buffer = bound(target);
    if (buffer == null) {
      RecordError(InvalidOperation, "glBufferData");
    } else if (size < 0) {
      RecordError(InvalidValue, "glBufferData");
    } else {
      buffer.Data = new byte[size];
      if (data != null) {
        new ReadOnlySpan<byte>(data, (int)size).CopyTo(buffer.Data);
      }
    }
  }

  [UnmanagedCallersOnly]
  static void bufferSubData(int target, nint offset, nint size, void* data) {
    var buffer = bound(target);
    if (buffer == null) {
      RecordError(InvalidOperation, "glBufferSubData");
    } else if (offset < 0 || size < 0 || offset + size > buffer.Data.Length) {
      RecordError(InvalidValue, "glBufferSubData");
    } else {
      new ReadOnlySpan<byte>(data, (int)size).CopyTo(buffer.Data.AsSpan((int)offset));
    }
  }

  static void pointAttribute(int index, int size, int type, int stride, void* pointer, string function) {
    if ((uint)index >= maxAttributes || size < 1 || size > 4 || stride < 0) {
      RecordError(InvalidValue, function);
    } else if (typeSize(type) == 0) {
      RecordError(InvalidEnum, function);
    } else if (vertexArray == 0 || buffers.GetValueOrDefault(arrayBuffer) == 0) {
      RecordError(InvalidOperation, function);
    } else {
      var attributes = ((VertexArray)objects[vertexArray]).Attributes;
      attributes[index] = new Attribute {
        Buffer = buffers[arrayBuffer], Size = size, Type = type, Stride = stride, Offset = (int)(nint)pointer,
        Enabled = attributes[index]?.Enabled ?? false,
      };
    }
  }

  static int typeSize(int type) => type switch {
    0x1400 or 0x1401 => 1,
    0x1402 or 0x1403 => 2,
    0x1404 or 0x1405 or 0x1406 => 4,
    _ => 0,
  };

  [UnmanagedCallersOnly]
  static void vertexAttribPointer(int index, int size, int type, byte normalized, int stride, void* pointer)
    => pointAttribute(index, size, type, stride, pointer, "glVertexAttribPointer");

  [UnmanagedCallersOnly]
  static void vertexAttribIPointer(int index, int size, int type, int stride, void* pointer)
    => pointAttribute(index, size, type == 0x1406 ? 0 : type, stride, pointer, "glVertexAttribIPointer");

  [UnmanagedCallersOnly]
  static void enableVertexAttribArray(int index) {
    if ((uint)index >= maxAttributes) {
      RecordError(InvalidValue, "glEnableVertexAttribArray");
    } else if (vertexArray == 0) {
      RecordError(InvalidOperation, "glEnableVertexAttribArray");
    } else {
      var attributes = ((VertexArray)objects[vertexArray]).Attributes;
      (attributes[index] ??= new Attribute()).Enabled = true;
    }
  }

  [UnmanagedCallersOnly]
  static void activeTexture(int unit) {
    if ((uint)(unit - texture0) >= units) {
      RecordError(InvalidEnum, "glActiveTexture");
    } else {
      activeUnit = unit - texture0;
    }
  }

  static void bindTexture(int unit, int target, int id, string function) {
    // Only these two targets are accepted, unlike real glBindTexture, which also takes targets
    // such as cube maps and 3D textures; those raise INVALID_ENUM in this stub.
    if (target != texture2D && target != textureBuffer) {
      RecordError(InvalidEnum, function);
      return;
    }
    var texture = claim<Texture>(id);
    if (id != 0 && texture == null) {
      RecordError(InvalidValue, function);
    } else if (texture != null && texture.Target != 0 && texture.Target != target) {
      RecordError(InvalidOperation, function);
    } else {
      if (texture != null) {
        texture.Target = target;
      }
      textures[(unit, target)] = id;
    }
  }

  [UnmanagedCallersOnly]
  static void glBindTexture(int target, int id) => bindTexture(activeUnit, target, id, "glBindTexture");

  [UnmanagedCallersOnly]
  static void texBuffer(int target, int format, int buffer) {
    var texture = get<Texture>(BoundTexture(activeUnit, textureBuffer));
    if (target != textureBuffer) {
      RecordError(InvalidEnum, "glTexBuffer");
    } else if (texture == null || buffer != 0 && get<Buffer>(buffer) == null) {
      RecordError(InvalidOperation, "glTexBuffer");
    } else {
      (texture.Buffer, texture.Format) = (buffer, format);
    }
  }

  [UnmanagedCallersOnly]
  static void texParameteri(int target, int name, int value) {
    // Neither the parameter name nor its value is checked, so any pair is stored; real
    // glTexParameteri raises INVALID_ENUM for an unknown parameter name.
    var texture = get<Texture>(BoundTexture(activeUnit, target));
    if (texture == null) {
      RecordError(InvalidOperation, "glTexParameteri");
    } else {
      texture.Parameters[name] = value;
    }
  }

  [UnmanagedCallersOnly]
  static void getIntegerv(int name, int* data) {
    // Only a handful of names are answered and every other one raises INVALID_ENUM, while real
    // glGetIntegerv answers many more queries.
    switch (name) {
      case 0x84E0: *data = texture0 + activeUnit; break;
      case 0x8069: *data = BoundTexture(activeUnit, texture2D); break;
      case 0x8C2C: *data = BoundTexture(activeUnit, textureBuffer); break;
      case 0x85B5: *data = vertexArray; break;
      case 0x8894: *data = buffers.GetValueOrDefault(arrayBuffer); break;
      case 0x8895: *data = ((VertexArray)objects[vertexArray]).Elements; break;
      default: RecordError(InvalidEnum, "glGetIntegerv"); break;
    }
  }

  [UnmanagedCallersOnly]
  static byte isEnabled(int cap) => Capabilities.Contains(cap) ? (byte)1 : (byte)0;

  /// <summary>
  /// enable, disable and isEnabled accept any capability number; real OpenGL raises INVALID_ENUM
  /// for an unknown capability.
  /// </summary>
  [UnmanagedCallersOnly]
  static void enable(int cap) => Capabilities.Add(cap);

  [UnmanagedCallersOnly]
  static void disable(int cap) => Capabilities.Remove(cap);

  /// <summary>
  /// Every index range must lie in the element buffer, and every index plus its base vertex in the
  /// buffers of the enabled attributes; otherwise nothing is drawn and INVALID_OPERATION is recorded.
  /// </summary>
  [UnmanagedCallersOnly]
  static void multiDrawElementsBaseVertex(int mode, int* counts, int type, void** offsets, int drawCount, int* baseVertices) {
    const string function = "glMultiDrawElementsBaseVertex";
    var size = type switch { 0x1401 => 1, 0x1403 => 2, 0x1405 => 4, _ => 0 };
    // Only one primitive mode is accepted here; real OpenGL takes several other modes in this
    // call.
    if (mode != 0x0004 || size == 0) {
      RecordError(InvalidEnum, function);
      return;
    }
    if (drawCount < 0) {
      RecordError(InvalidValue, function);
      return;
    }
    var elements = vertexArray == 0 ? null : bound(elementBuffer);
    if (elements == null) {
      RecordError(InvalidOperation, function);
      return;
    }
    var vertexArrayAttributes = ((VertexArray)objects[vertexArray]).Attributes;
    long triangles = 0;
    for (var draw = 0; draw < drawCount; draw++) {
      long offset = (nint)offsets[draw], length = (long)counts[draw] * size;
      if (counts[draw] < 0) {
        RecordError(InvalidValue, function);
        return;
      }
      // Real OpenGL raises no error for index or vertex ranges that run past a buffer's end,
      // because such reads are undefined there; this stub records INVALID_OPERATION and draws
      // nothing.
      if (offset < 0 || offset + length > elements.Data.Length) {
        RecordError(InvalidOperation, function);
        return;
      }
      long lowest = long.MaxValue, highest = long.MinValue;
      for (var i = 0; i < counts[draw]; i++) {
        var at = (int)offset + i * size;
        long index = size == 1 ? elements.Data[at] : size == 2 ? BitConverter.ToUInt16(elements.Data, at) : BitConverter.ToUInt32(elements.Data, at);
        index += baseVertices[draw];
        lowest = Math.Min(lowest, index);
        highest = Math.Max(highest, index);
      }
      if (counts[draw] > 0 && !reaches(vertexArrayAttributes, lowest, highest)) {
        RecordError(InvalidOperation, function);
        return;
      }
      triangles += counts[draw] / 3;
    }
    count(1, triangles);
  }

  static bool reaches(Attribute[] attributes, long lowest, long highest) {
    if (lowest < 0) {
      return false;
    }
    foreach (var attribute in attributes) {
      if (attribute is not { Enabled: true }) continue;
      var buffer = get<Buffer>(attribute.Buffer);
      var bytes = attribute.Size * typeSize(attribute.Type);
      var stride = attribute.Stride == 0 ? bytes : attribute.Stride;
      if (buffer == null || bytes == 0 || highest * stride + attribute.Offset + bytes > buffer.Data.Length) {
        return false;
      }
    }
    return true;
  }
}
