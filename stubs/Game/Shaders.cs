// Stand-in for the game: its shader programs. Sources are checked by compiling and linking them with
// glslangValidator (Debian's glslang-tools) instead of a driver; uniforms are kept for the game side to read.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client {
  public interface IShaderProgram : IDisposable {
    string PassName { get; set; }
    string AssetDomain { get; set; }
    bool Oit { get; set; }
    bool Compile();
    void Use();
    void Stop();
    void Uniform(string name, float value);
    void Uniform(string name, int value);
    void Uniform(string name, float x, float y);
    void Uniform(string name, float x, float y, float z);
    void Uniform(string name, float x, float y, float z, float w);
    void Uniform(string name, Vec3f value);
    void Uniform(string name, Vec4f value);
    void UniformMatrix(string name, float[] matrix);
    void Uniforms4(string name, int count, float[] values);
    void BindTexture2D(string name, int textureId, int unit);
  }
}

namespace Vintagestory.Client.NoObf {
  public abstract class ShaderProgramBase : IShaderProgram {
    /// <summary>The program in use (the game's CurrentActiveShader), or null.</summary>
    public static ShaderProgramBase Current { get; private set; }

    public string PassName { get; set; }
    public string AssetDomain { get; set; } = "game";
    public bool Oit { get; set; }
    public string VertexSource { get; protected set; }
    public string FragmentSource { get; protected set; }
    public bool Compiled { get; protected set; }
    /// <summary>What the compiler said about the last failed Compile.</summary>
    public string Log { get; protected set; }
    /// <summary>Declared uniform names and their locations, set by Compile.</summary>
    public readonly Dictionary<string, int> uniformLocations = new();
    /// <summary>Uniform values as last set: float, int, float[] (vectors, matrices, arrays), or the unit of a sampler.</summary>
    public readonly Dictionary<string, object> Uniforms = new();
    /// <summary>Samplers given their own sampling; true for linear.</summary>
    public readonly Dictionary<string, bool> CustomSamplers = new();

    public abstract bool Compile();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use() {
      if (!Compiled) GlStandIn.RecordError(GlStandIn.InvalidOperation, "glUseProgram");
      Current = this;
    }

    public void Stop() => Current = null;
    public bool HasUniform(string name) => uniformLocations.ContainsKey(name);
    public int UniformLocation(string name) => uniformLocations.GetValueOrDefault(name, -1);
    public void SetCustomSampler(string name, bool isLinear) => CustomSamplers[name] = isLinear;
    public void Uniform(string name, float value) => Uniforms[name] = value;
    public void Uniform(string name, int value) => Uniforms[name] = value;
    public void Uniform(string name, float x, float y) => Uniforms[name] = new[] { x, y };
    public void Uniform(string name, float x, float y, float z) => Uniforms[name] = new[] { x, y, z };
    public void Uniform(string name, float x, float y, float z, float w) => Uniforms[name] = new[] { x, y, z, w };
    public void Uniform(string name, Vec3f value) => Uniform(name, value?.X ?? 0, value?.Y ?? 0, value?.Z ?? 0);
    public void Uniform(string name, Vec4f value) => Uniform(name, value?.X ?? 0, value?.Y ?? 0, value?.Z ?? 0, value?.W ?? 0);
    public void UniformMatrix(string name, float[] matrix) => Uniforms[name] = matrix[..16];
    public void Uniforms4(string name, int count, float[] values) => Uniforms[name] = values[..(count * 4)];

    public void BindTexture2D(string name, int textureId, int unit) {
      GlStandIn.BindTexture2D(unit, textureId);
      Uniforms[name] = unit;
    }

    public void Dispose() {
      if (Current == this) Current = null;
      Compiled = false;
    }
  }

  public class ShaderProgram : ShaderProgramBase {
    static readonly Dictionary<(string, string), string> checkedSources = new();
    readonly AssetManager assets;

    /// <summary>A program whose sources are shaders/PassName.vsh and .fsh in its AssetDomain.</summary>
    public ShaderProgram(AssetManager assets) => this.assets = assets;

    /// <summary>A program built from the given sources.</summary>
    public ShaderProgram(string vertexSource, string fragmentSource) => (VertexSource, FragmentSource) = (vertexSource, fragmentSource);

    /// <summary>False when a source file is missing or glslangValidator rejects the pair.</summary>
    public override bool Compile() {
      uniformLocations.Clear();
      if (assets != null) {
        VertexSource = assets.TryGet(new AssetLocation(AssetDomain + ":shaders/" + PassName + ".vsh"))?.ToText();
        FragmentSource = assets.TryGet(new AssetLocation(AssetDomain + ":shaders/" + PassName + ".fsh"))?.ToText();
      }
      Log = VertexSource == null || FragmentSource == null ? "missing shader source for " + PassName : check(VertexSource, FragmentSource);
      Compiled = Log == null;
      if (Compiled) {
        var declared = Regex.Matches(VertexSource + "\n" + FragmentSource, @"\buniform\s+\w+\s+([^;]+);")
          .SelectMany(match => match.Groups[1].Value.Split(','))
          .Select(name => name.Split('[')[0].Trim());
        foreach (var name in declared) uniformLocations.TryAdd(name, uniformLocations.Count);
      }
      return Compiled;
    }

    /// <summary>Null when the pair compiles and links, else the compiler's output. Results are kept per source pair.</summary>
    static string check(string vertex, string fragment) {
      if (checkedSources.TryGetValue((vertex, fragment), out var known)) return known;
      var folder = Directory.CreateTempSubdirectory("shader").FullName;
      try {
        File.WriteAllText(Path.Combine(folder, "program.vert"), vertex);
        File.WriteAllText(Path.Combine(folder, "program.frag"), fragment);
        var start = new ProcessStartInfo("glslangValidator", "-l program.vert program.frag") {
          WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return checkedSources[(vertex, fragment)] = process.ExitCode == 0 ? null : output;
      } catch (System.ComponentModel.Win32Exception e) {
        return "glslangValidator could not be started: " + e.Message;
      } finally {
        Directory.Delete(folder, true);
      }
    }
  }

  public class ShaderProgramChunkliquiddepth : ShaderProgram {
    public ShaderProgramChunkliquiddepth(string vertexSource, string fragmentSource) : base(vertexSource, fragmentSource) { }

    public float ViewDistance {
      get => Uniforms.TryGetValue("viewDistance", out var value) ? (float)value : 0;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set => Uniform("viewDistance", value);
    }
  }
}
