// Stand-in for the game: the windowing library's GetProcAddress, answering with the in-memory OpenGL stand-in.
using Vintagestory.Client.NoObf;

namespace OpenTK.Windowing.GraphicsLibraryFramework;

public static class GLFW {
  /// <summary>The entry point of an OpenGL function, or 0 when the stand-in has none of that name.</summary>
  public static nint GetProcAddress(string name) => GlStandIn.Entry(name);
}
