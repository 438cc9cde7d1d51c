/*
 * Streams, meshes and draws distant terrain tiles and retained chunk meshes beyond the game's own
 * view range, and feeds them into the sun-map and game shadow passes. Until the server's
 * HorizonInfo arrives, Tick resends a hello every two seconds; after that, each tick plans a
 * balanced quadtree of wanted tiles around the player, issues disk or server requests, trims
 * memory and rebuilds the column coverage texture. Tile bytes are parsed into meshes on pooled
 * background tasks and handed back through the ready queue. Block materials are resolved on the
 * main thread. The Before render stage uploads meshes under a two-millisecond budget per queue,
 * selects tiles with morph and fade blending, and culls them; the Opaque and OIT stages then reuse
 * that drawn list. Much state is shared by these paths, so tiles must change only through
 * replaceTile or trim, which keep drawable, available and extents current via updateDrawable.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
namespace BravaNix.Horizons;
public sealed class HorizonClient : IRenderer {
    /// <summary>
    /// Request phases by tile state: 0 means no tile, 1 means a preview tile, 2 means a full tile.
    /// Previews are upgraded first, missing tiles fetched next, and full tiles refreshed last.
    /// </summary>
    private static readonly int[] requestPhases=[1,0,2];
    /// <summary>
    /// Reflection handles to the world map's private chunk dictionary and its lock, read by
    /// updateCoverage. A missing field throws when the type is first used, not later mid-frame.
    /// </summary>
    private static readonly FieldInfo chunksField=typeof(ClientWorldMap).GetField("chunks",BindingFlags.NonPublic|BindingFlags.Instance)??throw new MissingFieldException(nameof(ClientWorldMap),"chunks");
    private static readonly FieldInfo chunksLock=typeof(ClientWorldMap).GetField("chunksLock",BindingFlags.NonPublic|BindingFlags.Instance)??throw new MissingFieldException(nameof(ClientWorldMap),"chunksLock");
    /// <summary>
    /// Caps the costs dictionary; plan trims it back to half this size. It also serves as the
    /// default byte estimate for level-0 tiles.
    /// </summary>
    private const int maxTileCosts=65536;
    /// <summary>
    /// Length of both the first-show fade (from Shown) and the replacement cross-fade (from
    /// Replaced).
    /// </summary>
    private const float fadeMilliseconds=350;
    /// <summary>
    /// Used in the detail-cache fingerprint in place of this mod's real version number. The
    /// retained-mesh directory therefore changes when this string changes, not on every mod version
    /// bump.
    /// </summary>
    private const string retainedLayoutVersion="0.4.1";
    /// <summary>
    /// Caster quads drawn into the sun map per frame. A larger cascade build continues across
    /// several frames.
    /// </summary>
    private const int sunMapQuadsPerFrame=100000;
    /// <summary>
    /// Total caster quads allowed in the game-shadow list; updateGameCasters stops adding tiles
    /// once the sum passes it.
    /// </summary>
    private const int gameShadowQuads=150000;
    /// <summary>
    /// One mesh range inside a shared pool, tagged with the atlas, water and foliage flags that
    /// pick its draw bucket. Disposing it returns the range to the pool and frees no buffer of its
    /// own.
    /// </summary>
    private sealed class GpuPart(HorizonPools pools,HorizonPoolMesh mesh,int atlas,bool water,bool foliage):IDisposable{
    public readonly HorizonPools Pools=pools;public readonly HorizonPoolMesh Mesh=mesh;public readonly int Atlas=atlas;public readonly bool Water=water;public readonly bool Foliage=foliage;
    public void Dispose()=>Pools.Release(Mesh);
    }
    /// <summary>
    /// A terrain tile or retained detail chunk. Previous holds the mesh being cross-faded out after
    /// a replacement. Used is a frame number, Updated is a receive time, and Shown stays -1 until
    /// first selected. Bounds are relative to the tile origin. Ground and MorphSource are height
    /// arrays that link a child to its parent for morphing.
    /// </summary>
    private sealed class Tile(List<GpuPart> parts,long bytes):IDisposable{
    public readonly List<GpuPart> Parts=parts;public readonly long MeshBytes=bytes;public Tile? Previous;public long Replaced;public long Used;public long Updated;public long Shown=-1;public bool Preview;public ulong Revision;public HorizonBounds? Bounds;public float Floor;public ushort[]? Ground;public ushort[]? MorphSource;public float Morph=1;public long MorphUpdated;
    /// <summary>
    /// While a replacement fades, both meshes stay resident, so budget checks count both.
    /// </summary>
    public long Bytes=>MeshBytes+(Previous?.MeshBytes??0);
    /// <summary>
    /// Union of the current and outgoing bounds, so culling keeps the tile while either mesh could
    /// be visible; null only when both are null.
    /// </summary>
    public HorizonBounds? DrawBounds=>Previous?.Bounds is {} old?Bounds is {} current?current.Union(old):old:Bounds;
    public void Dispose(){foreach(var part in Parts)part.Dispose();Previous?.Dispose();}
    }
    private readonly ICoreClientAPI api;private readonly HorizonSettings settings;
    private readonly IClientNetworkChannel channel;
    private const int maxUpgradeRequests=4;
    private LoadedTexture coverageTexture,rectTexture;
    /// <summary>
    /// Terrain tiles by quadtree key. Every add or remove must be followed by updateDrawable.
    /// </summary>
    private readonly Dictionary<TileKey,Tile> tiles=[];
    /// <summary>
    /// drawable holds keys that have a tile, or whose valid children are all drawable. available
    /// holds keys that have a tile themselves or in any descendant.
    /// </summary>
    private readonly HashSet<TileKey> drawable=[],available=[];
    /// <summary>
    /// Materials by block id. Read and written only in main-thread callbacks, and cleared when the
    /// atlas reloads.
    /// </summary>
    private readonly Dictionary<int,HorizonMaterial> blockMaterials=[];
    private readonly Dictionary<DetailKey,Tile> details=[];
    /// <summary>
    /// pending maps outstanding server requests to their send time. retryAt holds the earliest time
    /// a tile whose parse failed may be asked for again.
    /// </summary>
    private readonly Dictionary<TileKey,long> pending=[],retryAt=[];
    /// <summary>
    /// Rebuilt by every plan. wanted is the whole planned tree, leaves is its current leaf set, and
    /// coveredTiles lists children whose area is fully served by live chunks or complete retained
    /// details.
    /// </summary>
    private readonly HashSet<TileKey> wanted=[],leaves=[],coveredTiles=[];
    /// <summary>
    /// Measured mesh bytes per key. plan uses them to estimate the cost of a split instead of the
    /// per-level defaults.
    /// </summary>
    private readonly Dictionary<TileKey,long> costs=[];
    private readonly List<TileKey> roots=[],requestOrder=[];
    /// <summary>
    /// Per-frame selection: the tile to draw, the region it is clipped to, a fade weight, and
    /// whether its clipped bounds pass the frustum. An outgoing partner gets its weight minus one.
    /// </summary>
    private readonly List<(TileKey key,TileKey fallback,float fade,bool visible)> selected=[];
    private readonly List<(TileKey key,TileKey region,float fade)> drawn=[];
    private readonly List<(DetailKey key,Tile tile)> drawnDetails=[];
    /// <summary>
    /// Cull input. A non-negative owner indexes selected; a negative owner n marks detail entry
    /// -n-1.
    /// </summary>
    private readonly List<(float distance,int owner,HorizonBounds bounds)> candidates=[];
    private readonly HashSet<int> hiddenDetails=[];
    private readonly Dictionary<TileKey,HorizonBounds> extents=[];
    /// <summary>
    /// Mesh pools keyed by detail, atlas index, water and foliage, so a whole bucket can be drawn
    /// with one texture and one cull state.
    /// </summary>
    private readonly Dictionary<(bool,int,bool,bool),HorizonPools> pools=[];
    private readonly HorizonFrustum frustum=new();
    private readonly HorizonOcclusion occlusion=new();
    /// <summary>
    /// Results handed from background parsing to the render thread. meshes is null when parsing
    /// failed or was cancelled; revision is the atlasRevision at the time the job started.
    /// </summary>
    private readonly ConcurrentQueue<(TileKey key,List<HorizonMeshPart>? meshes,int revision,bool permanent,bool preview,ulong sourceRevision,float floor,ushort[]? ground,ushort[]? parent)> ready=new();
    private readonly HashSet<TileKey> downloading=[];
    /// <summary>
    /// Limits concurrent tile parsing to half the processors, clamped to 1..4: 16 cores give 4
    /// jobs, 2 cores give 1.
    /// </summary>
    private readonly SemaphoreSlim jobs=new(Math.Clamp(Environment.ProcessorCount/2,1,4));
    private readonly CancellationTokenSource cancellation=new();
    private readonly List<Task> tasks=[];
    /// <summary>
    /// 32-block columns near enough and fully covered by retained detail meshes that are not live.
    /// Only these details are drawn, and they mark a tile as covered.
    /// </summary>
    private readonly HashSet<(int,int)> completeDetails=[];
    private readonly HashSet<(int,int)> columns=[];
    /// <summary>
    /// Highest chunk index seen per column. A column is considered for completeness only once it
    /// has an entry here.
    /// </summary>
    private readonly Dictionary<(int,int),int> columnTops=[];
    /// <summary>
    /// Columns where every chunk up to the top is loaded and the capture reports it ready.
    /// </summary>
    private readonly HashSet<(int,int)> liveColumns=[];
    private readonly Dictionary<(int,int,int),IWorldChunk> loadedChunks=[];
    private readonly Dictionary<(int,int),IMapChunk> loadedMaps=[];
    /// <summary>
    /// Details captured this session. Stale copies read back from disk must not replace them.
    /// </summary>
    private readonly HashSet<DetailKey> freshDetails=[];
    /// <summary>
    /// One RGBA pixel per 32-block column in a 256×256 window around the player: red marks live
    /// columns, green marks complete-detail columns.
    /// </summary>
    private readonly int[] coverage=new int[256*256];
    private readonly float[] projection=new float[16];
    private readonly HorizonRects rects=new();
    private HorizonMaterial[] materials=[];
    private HorizonForest[] forests=[];
    private ChunkMeshCapture? capture;
    private HorizonInfo? info;
    private TileStore? store,previews;
    private DetailStore? detailStore;
    private IShaderProgram? shader;
    private IShaderProgram? terrainShader,waterShader,waterDepthShader;
    public HorizonDebugBoxes? DebugBoxes;
    private HorizonShadows? shadows;
    private IShaderProgram? shadowShader;
    private int tileVersion;
    private long debugBoxesAt;
    private long terrainBytes,detailBytes,frame,renderTime;
    /// <summary>
    /// Column coordinates of the coverage window's corner, set so the player's column sits at 128.
    /// </summary>
    private int maskX,maskZ,atlasRevision;
    private short atlasIteration;
    private bool active,disposed,conflict,shaderReady;
    private long lastHello;
    public float LiveDistance{get;private set;}
    public double RenderOrder=>0.95;
    public int RenderRange=>settings.Distance;
    /// <summary>
    /// Drawing needs the mod started, no conflicting mod, compiled shaders and server info.
    /// </summary>
    public bool IsReady=>active&&!conflict&&shaderReady&&info!=null;
    public int MaxDistance=>info?.MaxDistance??0;
    public event Action? InfoReceived;
    /// <summary>
    /// Byte totals are shown in MiB via the 20-bit shift.
    /// </summary>
    public string Status=>Lang.Get("aegishorizons:status",Lang.Get(info==null?"aegishorizons:waiting":"aegishorizons:ready"),tiles.Count,terrainBytes>>20,details.Count,detailBytes>>20,pending.Count);

    public HorizonClient(ICoreClientAPI api,HorizonSettings settings){
        this.api=api;this.settings=settings;
        channel=api.Network.GetChannel(HorizonProtocol.Channel);
        // Both handlers run on the main thread, which is where pending, tiles and the stores are
        // touched.
        channel.SetMessageHandler<HorizonInfo>(receiveInfo).SetMessageHandler<HorizonResponse>(receiveTile);
        coverageTexture=new(api,0,256,256);rectTexture=new(api,0,HorizonRects.Width,1);
        // Mesh capture is not created when ghostchunks is enabled; Start also refuses to run in
        // that case.
        if(!api.ModLoader.IsModEnabled("ghostchunks")){
            // Capture construction can throw. The client then runs without retained details, and
            // Start reports it in chat.
            try{capture=new ChunkMeshCapture{Enabled=settings.Enabled&&settings.DetailMegabytes>0};}catch(Exception error){api.Logger.Warning("[Aegis Horizons] Mesh retention unavailable: {0}",error.Message);}
        }
    }
    public void Start() {
        // Returns before setting active, so Tick, requestTiles and rendering all stay idle.
        conflict=api.ModLoader.IsModEnabled("ghostchunks");
        if(conflict){api.ShowChatMessage(Lang.Get("aegishorizons:conflict"));return;}
        // Materials and forests must load before active is set, because process captures them for
        // background jobs.
        materials=loadMaterials();
        forests=loadForests();
        // Stored so Tick can detect an atlas rebuild by comparing this counter.
        atlasIteration=api.BlockTextureAtlas.UnknownTexturePosition.reloadIteration;
        active=true;
        ReloadShaders();
        if(capture==null)api.ShowChatMessage(Lang.Get("aegishorizons:capture-error"));
    }
    /// <summary>
    /// The config must list exactly eight surface block codes. A code with no block still yields a
    /// material through the unknown-texture fallback in loadMaterial.
    /// </summary>
    private HorizonMaterial[] loadMaterials() {
        string[] values=api.Assets.Get(new AssetLocation("aegishorizons:config/materials.json")).ToObject<string[]>();
        if(values.Length!=8)throw new InvalidDataException("Horizons needs eight surface materials.");
        HorizonMaterial[] result=new HorizonMaterial[values.Length];
        for(int index=0;index<result.Length;index++)result[index]=loadMaterial(api.World.GetBlock(AssetLocation.Create(values[index],"aegishorizons")));
        return result;
    }
    /// <summary>
    /// Builds a material from a block, or from null. The top texture comes from the up face, then
    /// from any texture the block defines. The side texture is the first non-null of north, east,
    /// south and west.
    /// </summary>
    private HorizonMaterial loadMaterial(Block? block){
        TextureAtlasPosition? texture=null,side=null;
        TextureAtlasPosition?[]? textures=null;
        if(block!=null&&block.Textures.Count>0){
            var source=api.Tesselator.GetTextureSource(block,-1,true);
            textures=BlockFacing.ALLFACES.Select(face=>source[face.Code]).ToArray();texture=textures[BlockFacing.UP.Index];
            side=textures[BlockFacing.NORTH.Index]??textures[BlockFacing.EAST.Index]??textures[BlockFacing.SOUTH.Index]??textures[BlockFacing.WEST.Index];
            texture??=block.Textures.Keys.Select(key=>source[key]).FirstOrDefault(item=>item!=null);
            // TopSoil blocks use the right half of their second texture as the top, by moving the
            // left edge x1 to the horizontal midpoint of a cloned position.
            if(block.DrawType==EnumDrawType.TopSoil&&block.Textures.ContainsKey("specialSecondTexture")&&source["specialSecondTexture"] is {} second){texture=second.Clone();texture.x1=(texture.x1+texture.x2)*.5f;}
        }
        // Packs tinting into one int: season map rect index plus one in the low byte, climate rect
        // index plus one shifted by 8, and bit 12 for frostable. Missing maps give 0; a season
        // rect index of 2 with climate index 0 gives 3|256 = 259.
        int mode=(block?.SeasonColorMapResolved?.RectIndex??-1)+1|((block?.ClimateColorMapResolved?.RectIndex??-1)+1)<<8|(block?.Frostable==true?1<<12:0);
        // TopSoil blocks get 0 instead of mode as the fourth argument and true as the fifth. The
        // final flag marks leaf-material blocks.
        return new(texture??api.BlockTextureAtlas.UnknownTexturePosition,mode,side,block?.DrawType==EnumDrawType.TopSoil?0:mode,block?.DrawType==EnumDrawType.TopSoil,textures,block?.BlockMaterial==EnumBlockMaterial.Leaves);
    }
    /// <summary>
    /// Each forest entry needs block and trunk codes. Height defaults to 10 and conifer to false; a
    /// non-array file throws.
    /// </summary>
    private HorizonForest[] loadForests()=>(JsonObject.FromJson(api.Assets.Get(new AssetLocation("aegishorizons:config/forests.json")).ToText()).AsArray()??throw new InvalidDataException("Horizons needs an array of forest definitions.")).Select(definition=>{
        var block=loadMaterial(api.World.GetBlock(AssetLocation.Create(definition["block"].AsString(null),"aegishorizons")));var trunk=loadMaterial(api.World.GetBlock(AssetLocation.Create(definition["trunk"].AsString(null),"aegishorizons")));
        return new HorizonForest(block,definition["height"].AsInt(10),definition["conifer"].AsBool(false),trunk);
    }).ToArray();
    /// <summary>
    /// Returns true without work while inactive or disposed. Otherwise it replaces all four
    /// programs: terrain without OIT, water with OIT, a water-depth pass and a shadow pass.
    /// </summary>
    public bool ReloadShaders(){
        if(!active||disposed)return true;terrainShader?.Dispose();waterShader?.Dispose();waterDepthShader?.Dispose();shadowShader?.Dispose();
        terrainShader=api.Shader.NewShaderProgram();terrainShader.AssetDomain="aegishorizons";terrainShader.Oit=false;
        api.Shader.RegisterFileShaderProgram("aegishorizons",terrainShader);
        waterShader=api.Shader.NewShaderProgram();waterShader.AssetDomain="aegishorizons";waterShader.Oit=true;
        api.Shader.RegisterFileShaderProgram("aegishorizonswater",waterShader);
        waterDepthShader=api.Shader.NewShaderProgram();waterDepthShader.AssetDomain="aegishorizons";
        api.Shader.RegisterFileShaderProgram("aegishorizonswaterdepth",waterDepthShader);
        shadowShader=api.Shader.NewShaderProgram();shadowShader.AssetDomain="aegishorizons";
        api.Shader.RegisterFileShaderProgram("aegishorizonsshadow",shadowShader);
        // Non-short-circuit & so all four programs compile and report their errors even after one
        // fails.
        shaderReady=terrainShader.Compile()&waterShader.Compile()&waterDepthShader.Compile()&shadowShader.Compile();
        foreach(var item in new[]{terrainShader,waterShader,waterDepthShader,shadowShader}){
            var shader=(ShaderProgramBase)item;shader.SetCustomSampler("terrainTexture",false);shader.SetCustomSampler("colorMapTexture",true);
            // The horizonQuads and horizonPages uniform locations are looked up by hand through
            // the platform and stored on each program. This is done only after a successful
            // compile.
            if(shaderReady)foreach(string uniform in new[]{"horizonQuads","horizonPages"})shader.uniformLocations[uniform]=((ClientMain)api.World).Platform.GetUniformLocation((ShaderProgram)shader,uniform);
        }
        if(!shaderReady)api.ShowChatMessage(Lang.Get("aegishorizons:shader-error"));
        return shaderReady;
    }
    /// <summary>
    /// Accepts only the first valid info packet. Later packets are ignored, as are packets with a
    /// different protocol version.
    /// </summary>
    private void receiveInfo(HorizonInfo packet){
        // The world id must be 64 hex digits because it becomes a directory name under the data
        // path.
        bool invalid=!active||info!=null||packet.Version!=HorizonProtocol.Version||packet.World.Length!=64||packet.World.Any(c=>!char.IsAsciiHexDigit(c))||packet.SizeX<=0||packet.SizeZ<=0;
        if(!invalid)invalid=packet.SizeY<32||packet.SizeY>8191;
        if(!invalid)invalid=packet.MaxDistance<512||packet.MaxDistance>32768;
        if(invalid)return;
        info=packet;
        // The main tile cache gets the full disk budget. The preview cache gets an eighth, but at
        // least 16 MiB: 1024 MB gives 128 MiB and 64 MB gives 16 MiB.
        store=new(Path.Combine(api.GetOrCreateDataPath("AegisHorizons"),packet.World),(long)settings.DiskMegabytes<<20);
        previews=new(Path.Combine(api.GetOrCreateDataPath("AegisHorizons"),packet.World,"preview"),(long)Math.Max(16,settings.DiskMegabytes/8)<<20);
        openDetailStore();
        InfoReceived?.Invoke();
    }
    private void openDetailStore() {
        // Fingerprints the exact atlas layout from the float bit patterns of every position, plus
        // the sorted mod id and version list. Retained meshes, which embed atlas coordinates, then
        // load only under the same layout and mod set.
        var atlas=string.Join('|',api.BlockTextureAtlas.Positions.Where(p=>p!=null).Select(p=>$"{p.atlasNumber}:{BitConverter.SingleToInt32Bits(p.x1)}:{BitConverter.SingleToInt32Bits(p.y1)}:{BitConverter.SingleToInt32Bits(p.x2)}:{BitConverter.SingleToInt32Bits(p.y2)}"));
        var mods=string.Join('|',api.ModLoader.Mods.Select(m=>m.Info.ModID+":"+(m.Info.ModID=="aegishorizons"?retainedLayoutVersion:m.Info.Version)).Order());
        // Shares the tile disk budget. Write problems are logged, not thrown.
        detailStore=new(Path.Combine(api.GetOrCreateDataPath("AegisHorizons"),info!.World,"detail-"+TileStore.Fingerprint(atlas+mods)),(long)settings.DiskMegabytes<<20,message=>api.Logger.Warning("[Aegis Horizons] Detail cache: {0}",message));
    }
    private void reloadTextures(){
        // Bumping atlasRevision makes in-flight parse results and pending material lookups discard
        // themselves. Materials are rebuilt from the new atlas.
        atlasIteration=api.BlockTextureAtlas.UnknownTexturePosition.reloadIteration;atlasRevision++;materials=loadMaterials();forests=loadForests();blockMaterials.Clear();rects.Clear();
        foreach(var tile in tiles.Values)tile.Dispose();foreach(var tile in details.Values)tile.Dispose();
        // Drops every uploaded tile and detail mesh. The detail store is reopened so its
        // fingerprint matches the new atlas. pending and retryAt are kept.
        tiles.Clear();drawable.Clear();available.Clear();extents.Clear();costs.Clear();details.Clear();downloading.Clear();requestOrder.Clear();columns.Clear();columnTops.Clear();freshDetails.Clear();completeDetails.Clear();terrainBytes=detailBytes=0;capture?.Clear();detailStore?.Dispose();if(info!=null)openDetailStore();
    }
    private void receiveTile(HorizonResponse packet){
        if(info==null||disposed)return;
        var key=new TileKey(packet.X,packet.Z,packet.Level);
        // Responses that were not requested, or whose request already timed out, are ignored.
        // Remove also clears the pending slot for a valid response.
        if(!key.Valid(info.SizeX,info.SizeZ)||packet.Data.Length>HorizonProtocol.MaxPayload||!pending.Remove(key))return;
        // A matching nonzero revision means the held tile is current. Only its timestamps and
        // preview flag change, and no mesh is rebuilt.
        if(tiles.TryGetValue(key,out var tile)&&packet.Revision!=0&&packet.Revision==tile.Revision){
            bool promote=tile.Preview&&!packet.PreviewOnly;
            tile.Updated=api.ElapsedMilliseconds;tile.Preview=packet.PreviewOnly;
            if(!tile.Preview)costs[key]=tile.MeshBytes;
            // On promotion from preview to full, the cached bytes move from the preview store to
            // the main store. This happens only if the cached copy carries the confirmed revision.
            if(promote)tasks.Add(Task.Run(()=>{
                byte[]? data=previews!.Read(key);
                if(data==null||HorizonProtocol.Revision(data)!=packet.Revision)return;
                try{store!.Write(key,data);previews.Remove(key);}
                catch(Exception error)when(error is IOException||error is UnauthorizedAccessException){api.Logger.Warning("[Aegis Horizons] Tile cache: {0}",error.Message);}
            }));
            requestTiles();return;
        }
        // An empty payload with a different revision leaves the current tile untouched.
        if(packet.Data.Length==0)return;
        process(key,packet.Data,true,packet.PreviewOnly);
    }
    private void process(TileKey key,byte[] data,bool save,bool preview=false){
        // The downloading set rejects a second parse of the same key while one is in flight.
        // Without info there is no world height to unpack with.
        if(info==null||!downloading.Add(key))return;
        // Captured on the main thread so the job builds against one consistent atlas revision and
        // palette, even if a reload happens meanwhile.
        var world=info;var revision=atlasRevision;var palette=materials;var vegetation=forests;
        var skyLight=ColorUtil.HsvToRgba(0,0,(int)(api.World.BlockLightLevels[0]*255),(int)(api.World.SunLightLevels[api.World.SunBrightness]*255));
        // A parent's ground heights are offered only to tiles coarser than block step and below
        // the top level. The child mesh can then morph toward the parent surface.
        ushort[]? parentGround=key.Step>HorizonMesh.BlockStep&&key.Level<HorizonProtocol.MaxLevel?tiles.GetValueOrDefault(key.Parent)?.Ground:null;
        tasks.Add(Task.Run(async()=>{
            List<HorizonMeshPart>? parts=null;float floor=0;ushort[]? ground=null;
            try{
                await jobs.WaitAsync(cancellation.Token);
                try{
                    cancellation.Token.ThrowIfCancellationRequested();
                    var terrain=HorizonTile.Unpack(key,data,world.SizeY);
                    // Collects every positive block id the tile refers to, across surface, water,
                    // canopy, trunk, vegetation and layer data, without duplicates.
                    var ids=terrain.SurfaceBlock.Concat(terrain.WaterBlock).Concat(terrain.CanopyBlock).Concat(terrain.TrunkBlock).Concat(terrain.Vegetation.Where(layers=>layers!=null).SelectMany(layers=>layers!).Select(layer=>layer.Block)).Concat(terrain.Layers.Where(layers=>layers!=null).SelectMany(layers=>layers!).Select(layer=>layer.Block)).Where(id=>id>0).Distinct().ToArray();
                    var resolved=new Dictionary<int,HorizonMaterial>();
                    // Materials are resolved in a main-thread task, which also fills the
                    // blockMaterials cache. The task is cancelled if the client was disposed or
                    // the atlas revision moved on since the job began.
                    if(ids.Length>0){var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);api.Event.EnqueueMainThreadTask(()=>{if(disposed||revision!=atlasRevision){completion.TrySetCanceled();return;}try{foreach(int id in ids)if(id<api.World.Blocks.Count){if(!blockMaterials.TryGetValue(id,out var material))blockMaterials[id]=material=loadMaterial(api.World.Blocks[id]);resolved[id]=material;}completion.TrySetResult();}catch(Exception error){completion.TrySetException(error);}},"aegishorizons-materials");await completion.Task.WaitAsync(cancellation.Token);}
                    ground=key.Step>HorizonMesh.BlockStep?terrain.Ground:null;
                    // Any zero height in either array disables morphing for this tile by dropping
                    // the parent link.
                    if(ground==null||ground.Contains((ushort)0)||parentGround!=null&&parentGround.Contains((ushort)0))parentGround=null;
                    parts=HorizonMesh.Build(terrain,palette,settings.EstimatedForests,resolved,vegetation,parentGround,skyLight);
                    floor=HorizonOcclusion.Floor(terrain);
                    // The occlusion floor drops to the parent's lowest height, because a morphing
                    // tile can sink to the parent surface.
                    if(parentGround!=null)floor=Math.Min(floor,parentGround.Min(value=>(float)value));
                    // Bytes are written to disk only after a successful build, so a payload that
                    // fails to parse is never cached.
                    if(save)(preview?previews:store)?.Write(key,data);
                }finally{jobs.Release();}
            }catch(OperationCanceledException){}catch(Exception error){(preview?previews:store)?.Remove(key);if(save||error is not InvalidDataException)api.Logger.Warning("[Aegis Horizons] Tile {0} failed: {1}",key,error.Message);}
            // Enqueued in every outcome, including failure, so the render thread can clear
            // downloading and schedule a retry.
            ready.Enqueue((key,parts,revision,save,preview,HorizonProtocol.Revision(data),floor,ground,parentGround));
        }));
    }
    public void Tick(float dt){
        // Runs before the readiness checks so the capture's fade state follows the client even
        // while idle. A live distance of 300 with a view distance of 256 gives max(256,364)*2 =
        // 728.
        if(capture!=null){capture.HideTerrainFade=IsReady&&settings.Enabled&&selected.Count>0&&api.World.Player?.Entity?.Pos.Dimension==0;capture.TerrainFadeDistance=Math.Max((float)ClientSettings.ViewDistance,LiveDistance+64f)*2f;}
        if(!active||disposed||conflict||api.World.Player?.Entity==null)return;
        if(atlasIteration!=api.BlockTextureAtlas.UnknownTexturePosition.reloadIteration)reloadTextures();
        tasks.RemoveAll(t=>t.IsCompleted);
        // Until server info arrives, the client only sends a hello, at most every two seconds
        // while the channel is connected.
        if(info==null){if(channel.Connected&&api.ElapsedMilliseconds-lastHello>=2000){lastHello=api.ElapsedMilliseconds;channel.SendPacket(new HorizonHello());}return;}if(capture!=null)capture.Enabled=settings.Enabled&&settings.DetailMegabytes>0;
        if(!settings.Enabled||api.World.Player.Entity.Pos.Dimension!=0)return;
        var center=api.World.Player.Entity.Pos;
        // Queues retained meshes from disk within the detail distance, skipping keys already
        // loaded.
        if(settings.DetailMegabytes>0)detailStore?.ReadNear((int)center.X,(int)center.Z,settings.DetailDistance,details.Keys);
        if(detailStore?.CanWrite==true)capture?.Retry(api);
        // plan must run before the pending sweep and request ordering, which read wanted and
        // coveredTiles.
        plan();
        // Drops requests older than 15 seconds, no longer planned, or now covered by live or
        // retained data. The server is told only when it supports cancelling.
        foreach(var key in pending.Where(p=>api.ElapsedMilliseconds-p.Value>15000||!wanted.Contains(p.Key)||coveredTiles.Contains(p.Key)).Select(p=>p.Key).ToArray()){pending.Remove(key);if(info.CanCancel)channel.SendPacket(new HorizonRequest{X=key.X,Z=key.Z,Level=key.Level,Cancel=true});}
        requestOrder.Clear();
        // Sorts by distance over step with a 64-block floor, so coarse tiles win. A step-8 tile
        // 512 blocks away scores 64 and goes before a step-1 tile 100 blocks away, which scores
        // 100. Ties go to the higher level.
        requestOrder.AddRange(wanted.OrderBy(k=>Math.Max(64d,requestPriority(k))/k.Step).ThenByDescending(k=>k.Level));
        // trim runs after requests so its eviction order sees the new plan. updateCoverage also
        // creates the coverage texture that rendering waits for.
        requestTiles();trim();updateCoverage();updateGameCasters();
        if(DebugBoxes?.Enabled==true&&api.ElapsedMilliseconds-debugBoxesAt>=1000){
            debugBoxesAt=api.ElapsedMilliseconds;
            // The queue view colours wanted tiles. The other view shows uncovered leaves and
            // everything in flight.
            DebugBoxes.Update(center.X,center.Z,DebugBoxes.View==HorizonDebugView.Queue?queueBoxes():leaves.Where(key=>!coveredTiles.Contains(key)).Concat(pending.Keys).Concat(downloading).Distinct().Select(tileBox));
        }
    }
    private void requestTiles(){
        var world=info;if(world==null||!IsReady||disposed||!settings.Enabled||api.World.Player?.Entity?.Pos.Dimension!=0)return;
        // Until every root is drawable or in flight, only root tiles are requested, so the whole
        // range gets coarse terrain before any detail.
        bool rootFinal=roots.All(key=>canDraw(key)||pending.ContainsKey(key)||downloading.Contains(key));
        int visiblePreviews=pending.Keys.Count(key=>tiles.TryGetValue(key,out var tile)&&tile.Preview);
        foreach(int phase in requestPhases)foreach(var key in requestOrder){
            // At most 12 requests in flight overall, and at most 4 reading or parsing locally.
            if(pending.Count+downloading.Count>=12||downloading.Count>=4)return;
            // Stops preview upgrades once four preview tiles already have a pending request.
            if(phase==1&&visiblePreviews>=maxUpgradeRequests)break;
            if((tiles.TryGetValue(key,out var present)?present.Preview?1:2:0)!=phase)continue;
            if(!rootFinal&&key.Level!=HorizonProtocol.MaxLevel)continue;
            // Non-root tiles wait until their parent has a tile or drawable children, so a finer
            // level never appears over a hole.
            if(key.Level<HorizonProtocol.MaxLevel&&!tiles.ContainsKey(key.Parent)&&!canDraw(key.Parent))continue;
            if(coveredTiles.Contains(key)||pending.ContainsKey(key)||downloading.Contains(key)||retryAt.TryGetValue(key,out long retry)&&retry>api.ElapsedMilliseconds)continue;
            if(present!=null){
                // Existing tiles are refreshed only while they are leaves. Full tiles wait 30
                // seconds at level 3 and below, and 120 seconds above.
                if(!leaves.Contains(key)||!present.Preview&&api.ElapsedMilliseconds-present.Updated<=(key.Level<=3?30000:120000))continue;
                pending[key]=api.ElapsedMilliseconds;if(present.Preview)visiblePreviews++;
                // On progressive servers the held revision is sent so the server can reply with an
                // unchanged marker, which receiveTile handles.
                channel.SendPacket(new HorizonRequest{X=key.X,Z=key.Z,Level=key.Level,
                    Revision=world.Progressive?present.Revision:0});continue;
            }
            // A missing inner tile is not fetched when its children are planned and already
            // drawable.
            if(key.Level>0&&wanted.Contains(key.Child(0))&&canDraw(key))continue;
            downloading.Add(key);
            tasks.Add(Task.Run(()=>{
                // Runs off the main thread. A preview copy is tried only when the main cache
                // misses and the server is progressive.
                byte[]? data=store!.Read(key);bool preview=data==null&&world.Progressive;if(preview)data=previews!.Read(key);
                api.Event.EnqueueMainThreadTask(()=>{
                    downloading.Remove(key);
                    // The plan may have changed while the disk read ran, so the key is checked
                    // again on the main thread.
                    if(disposed||!wanted.Contains(key)||coveredTiles.Contains(key))return;
                    // A cache hit is parsed without being saved again. A miss asks the server, and
                    // coarse tiles ask for preview data first on progressive servers.
                    if(data!=null)process(key,data,false,preview);else{pending[key]=api.ElapsedMilliseconds;channel.SendPacket(new HorizonRequest{X=key.X,Z=key.Z,Level=key.Level,PreviewOnly=world.Progressive&&key.Level<=3});}
                    // Refills the request slot freed by this read.
                    requestTiles();
                },"aegishorizons-cache");
            }));
        }
    }
    /// <summary>
    /// Red marks tiles being fetched; blue marks tiles not yet present, or leaves still showing a
    /// preview.
    /// </summary>
    private IEnumerable<(HorizonBounds bounds,int color)> queueBoxes(){
        foreach(var key in wanted){
            if(coveredTiles.Contains(key))continue;
            if(pending.ContainsKey(key)||downloading.Contains(key))yield return(debugBounds(key),HorizonDebugBoxes.Red);
            else if(!tiles.TryGetValue(key,out var tile)||leaves.Contains(key)&&tile.Preview)yield return(debugBounds(key),HorizonDebugBoxes.Blue);
        }
    }
    private (HorizonBounds bounds,int color)tileBox(TileKey key){
        // Orange for in flight, red for missing, yellow for preview, green for full.
        int color=pending.ContainsKey(key)||downloading.Contains(key)?HorizonDebugBoxes.Orange:!tiles.TryGetValue(key,out var tile)?HorizonDebugBoxes.Red:tile.Preview?HorizonDebugBoxes.Yellow:HorizonDebugBoxes.Green;return(debugBounds(key),color);
    }
    /// <summary>
    /// Uses the height range of the nearest ancestor that has bounds, falling back to sea level.
    /// The box is inset by 5% of the tile size on each side and stretched upward by at least two
    /// blocks.
    /// </summary>
    private HorizonBounds debugBounds(TileKey key){
        var available=key;HorizonBounds? bounds=tiles.GetValueOrDefault(available)?.Bounds;
        while(bounds==null&&available.Level<HorizonProtocol.MaxLevel){available=available.Parent;bounds=tiles.GetValueOrDefault(available)?.Bounds;}
        float top=bounds?.MinY??info!.SeaLevel,bottom=bounds?.MaxY??info!.SeaLevel;float margin=key.Size*.05f;
        return new(key.OriginX+margin,top-1,key.OriginZ+margin,key.OriginX+key.Size-margin,bottom+Math.Max(2,key.Step),key.OriginZ+key.Size-margin);
    }
    /// <summary>
    /// Horizontal distance from the player to the nearest point of the tile square, zero inside it.
    /// A tile spanning X 1000..1256 with the player at X 800 gives dx = 200.
    /// </summary>
    private double requestPriority(TileKey key){var center=api.World.Player.Entity.Pos;double dx=Math.Max(0,Math.Max(key.OriginX-center.X,center.X-key.OriginX-key.Size)),dz=Math.Max(0,Math.Max(key.OriginZ-center.Z,center.Z-key.OriginZ-key.Size));return Math.Sqrt(dx*dx+dz*dz);}
    /// <summary>
    /// Never below 256 blocks, and 64 blocks beyond the game's view distance.
    /// </summary>
    private double splitBase=>Math.Max(256,ClientSettings.ViewDistance+64);
    /// <summary>
    /// With a view distance of 256, the base is 320. A 512-block tile at quality 2 then splits
    /// within 320+512*2*2 = 2368 blocks.
    /// </summary>
    private double splitDistance(TileKey key)=>splitBase+key.Size*settings.Quality*2f;
    private void plan(){
        // Forgets costs for unplanned keys once the table exceeds its cap, keeping about half the
        // cap.
        if(costs.Count>maxTileCosts)foreach(var key in costs.Keys.Where(key=>!wanted.Contains(key)).Take(costs.Count-maxTileCosts/2).ToArray())costs.Remove(key);
        wanted.Clear();leaves.Clear();coveredTiles.Clear();roots.Clear();int size=32768;
        int range=Math.Min(settings.Distance,info!.MaxDistance);var center=api.World.Player.Entity.Pos;
        // The plan may use three quarters of the terrain memory budget; the rest gives room for
        // replacements and fades.
        long budget=((long)settings.TerrainMegabytes<<20)*3/4,planned=0;
        // Quality 3 and up allows splitting down to step 1; lower quality stops at step 2.
        var queue=new PriorityQueue<TileKey,double>();int minimumStep=settings.Quality>=3?1:2;
        // Root tiles are 32768 blocks wide. The loops cover every root overlapping the square of
        // the view range, clamped to the map.
        int minX=Math.Max(0,(int)Math.Floor((center.X-range)/size)),minZ=Math.Max(0,(int)Math.Floor((center.Z-range)/size));
        int maxX=Math.Min((info.SizeX-1)/size,(int)(center.X+range)/size),maxZ=Math.Min((info.SizeZ-1)/size,(int)(center.Z+range)/size);
        // Adds a leaf and queues it for splitting when it is uncovered, finer than the minimum
        // step, and within both the range and its split distance. Nearer and coarser leaves come
        // out first.
        void SelectLeaf(TileKey key){
            wanted.Add(key);leaves.Add(key);
            double distance=requestPriority(key);
            if(!coveredTiles.Contains(key)&&key.Step>minimumStep&&distance<=range&&distance<=splitDistance(key))queue.Enqueue(key,Math.Max(64,distance)/key.Step);
        }
        // Forces the four edge neighbours at the same level into the tree, so adjacent leaves
        // never differ by more than one level. A false result means a neighbour's split ran over
        // budget.
        bool Balanced(TileKey key){
            for(int index=0;index<4;index++){
                var next=new TileKey(key.X+(index==0?1:index==1?-1:0),key.Z+(index==2?1:index==3?-1:0),key.Level);
                if(!AddLeaf(next))return false;
            }
            return true;
        }
        // Ensures a key exists in the tree by recursively adding and splitting its ancestors. Keys
        // at the top level, outside the map or already wanted count as done.
        bool AddLeaf(TileKey key){
            if(wanted.Contains(key)||key.Level>=HorizonProtocol.MaxLevel||!key.Valid(info.SizeX,info.SizeZ))return true;
            var parent=key.Parent;return AddLeaf(parent)&&(!leaves.Contains(parent)||Balanced(parent)&&SubdivideAligned(parent));
        }
        bool SubdivideAligned(TileKey node){
            // Children covered by live or retained columns are recorded first, so estimate counts
            // them as free.
            long replacement=0;for(int index=0;index<4;index++){var child=node.Child(index);if(!child.Valid(info.SizeX,info.SizeZ))continue;if(covered(child))coveredTiles.Add(child);replacement+=estimate(child);}
            // The split is refused when swapping the node's estimate for its children's would
            // exceed the budget. The node then stays a leaf.
            long requested=planned-estimate(node)+replacement;if(requested>budget)return false;
            planned=requested;leaves.Remove(node);for(int index=0;index<4;index++){var child=node.Child(index);if(child.Valid(info.SizeX,info.SizeZ))SelectLeaf(child);}
            return true;
        }
        for(int z=minZ;z<=maxZ;z++)for(int x=minX;x<=maxX;x++){var root=new TileKey(x,z,HorizonProtocol.MaxLevel);roots.Add(root);planned+=estimate(root);SelectLeaf(root);}
        while(queue.TryDequeue(out var key,out _))if(leaves.Contains(key)&&Balanced(key))SubdivideAligned(key);
    }
    /// <summary>
    /// Only levels 3 and below can be covered. Every 32-block column under the tile must be live or
    /// complete: a 256-block tile checks 8×8 = 64 columns.
    /// </summary>
    private bool covered(TileKey key){
        if(key.Level>3)return false;int count=key.Size/32,x=key.OriginX/32,z=key.OriginZ/32;
        for(int row=z;row<z+count;row++)for(int column=x;column<x+count;column++)if(!liveColumns.Contains((column,row))&&!completeDetails.Contains((column,row)))return false;
        return true;
    }
    /// <summary>
    /// Covered tiles cost nothing; measured costs come next. Otherwise level 0 guesses 65536 bytes,
    /// level 1 131072, level 2 262144, and higher levels 204800.
    /// </summary>
    private long estimate(TileKey key)=>coveredTiles.Contains(key)?0:costs.TryGetValue(key,out long value)?value:key.Level switch{0=>maxTileCosts,1=>131072,2=>262144,_=>204800};
    /// <summary>
    /// Recursively picks what to draw under key for this frame. fallback is the nearest ancestor
    /// tile already in hand. A visibility of Inside or Outside passes to children unchanged, and
    /// only Partial is tested again.
    /// </summary>
    private void choose(TileKey key,TileKey? fallback=null,HorizonVisibility visibility=HorizonVisibility.Partial,bool collapse=false){
        if(visibility==HorizonVisibility.Partial){
            // The test box joins the fallback's bounds clipped to this key with the key's own
            // subtree extents, so drawing from either source stays in view.
            var region=fallback is {} ownerKey?entryBounds(ownerKey,key):null;
            if(extents.TryGetValue(key,out var extent))region=region==null?extent:region.Value.Union(extent);
            visibility=classify(region);
        }
        tiles.TryGetValue(key,out var existing);
        // If any descendant is still morphing, this tile is not yet drawn. Its children are walked
        // with collapse set so they morph back down into it.
        if(existing!=null&&(collapse||leaves.Contains(key))&&morphChildren(key)){
            existing.MorphUpdated=api.ElapsedMilliseconds;
            for(int index=0;index<4;index++){var child=key.Child(index);if(child.Valid(info!.SizeX,info.SizeZ))choose(child,key,visibility,true);}
            return;
        }
        if(existing!=null&&fallback is {} owner&&canMorph(key,owner)){
            // Target morph grows as the parent gets nearer than its split distance, over half the
            // parent's size. With a split of 2368, a parent 2200 away and a size of 512, the
            // target is 168/256 ≈ 0.66. Collapsing targets 0.
            double top=splitDistance(owner);float morph=collapse?0:(float)Math.Clamp((top-requestPriority(owner))/(owner.Size*.5),0,1);
            long now=api.ElapsedMilliseconds;
            // Steps Morph toward the target by the time since the last update, with no step on the
            // first visit.
            existing.Morph=HorizonMorph.Advance(existing.Morph,morph,existing.MorphUpdated==0?0:now-existing.MorphUpdated);existing.MorphUpdated=now;
            if(collapse||existing.Morph<1){tiles[owner].Used=existing.Used=frame;
                // A collapsed child at zero is replaced by the parent alone, clipped to the
                // child's square.
                if(collapse&&existing.Morph==0)selected.Add((owner,key,1,isVisible(owner,key,visibility)));
                else{selected.Add((owner,key,existing.Morph-1,isVisible(owner,key,visibility)));selected.Add((key,key,existing.Morph,isVisible(key,key,visibility)));}
                return;
            }
        }else if(existing!=null)existing.Morph=1;
        // Tiles not in a morph pair fade in over 350 ms from when first selected. Meanwhile the
        // fallback keeps drawing underneath with the complementary weight.
        if(existing!=null){
            if(existing.Shown<0)existing.Shown=api.ElapsedMilliseconds;
            float fade=Math.Clamp((api.ElapsedMilliseconds-existing.Shown)/fadeMilliseconds,0,1);
            if(fade<1&&fallback is {} previous&&previous!=key&&!canMorph(key,previous)){tiles[previous].Used=existing.Used=frame;
                selected.Add((previous,key,fade-1,isVisible(previous,key,visibility)));
                selected.Add((key,key,fade,isVisible(key,key,visibility)));return;
            }
            // This tile becomes the fallback for every region below it.
            fallback=key;
        }
        bool childBetter=false;
        // Descends only when a child has data somewhere below it, and this key is either an inner
        // node or has no tile of its own.
        if(!collapse&&key.Level>0&&(!leaves.Contains(key)||existing==null))for(int index=0;index<4;index++)childBetter|=available.Contains(key.Child(index));
        if(childBetter){
            for(int index=0;index<4;index++){var child=key.Child(index);if(child.Valid(info!.SizeX,info.SizeZ))choose(child,fallback,visibility);}
        }else if(fallback is {} visible){tiles[visible].Used=frame;
            selected.Add((visible,key,1,isVisible(visible,key,visibility)));
        }
    }
    /// <summary>
    /// Morphing pairs a direct child with its parent when neither is cross-fading a replacement.
    /// The child's MorphSource must be the very array the parent holds as Ground (reference
    /// equality), so replacing the parent breaks the link.
    /// </summary>
    private bool canMorph(TileKey key,TileKey parent)=>key.Step>HorizonMesh.BlockStep&&key.Parent==parent&&
        tiles.TryGetValue(key,out var child)&&child.Previous==null&&child.MorphSource is {}childSource&&
        tiles.TryGetValue(parent,out var owner)&&owner.Previous==null&&childSource==owner.Ground;
    /// <summary>
    /// True when some morphable descendant still has Morph above zero. Levels 3 and below never
    /// report morphing.
    /// </summary>
    private bool morphChildren(TileKey key){
        if(key.Level<=3)return false;
        for(int index=0;index<4;index++){var child=key.Child(index);
            if(canMorph(child,key)&&(tiles[child].Morph>0||morphChildren(child)))return true;
        }
        return false;
    }
    private bool isVisible(TileKey source,TileKey region,HorizonVisibility visibility)=>
        visibility==HorizonVisibility.Inside||visibility==HorizonVisibility.Partial&&classify(entryBounds(source,region))!=HorizonVisibility.Outside;
    /// <summary>
    /// Bounds are stored relative to the tile origin, so they are offset first and then clipped to
    /// the region's square. Null for a tile with no geometry.
    /// </summary>
    private HorizonBounds? entryBounds(TileKey source,TileKey region){
        if(tiles[source].DrawBounds is not {} raw)return null;
        var box=raw.Offset(source.OriginX,0,source.OriginZ);
        return box.ClipXZ(region.OriginX,region.OriginZ,region.OriginX+region.Size,region.OriginZ+region.Size);
    }
    private HorizonVisibility classify(HorizonBounds? box)=>box==null?HorizonVisibility.Outside:frustum.Classify(relative(box.Value));
    /// <summary>
    /// Grows the box by margin, or shrinks it when margin is negative, and makes it camera-relative
    /// to match the frustum built from the origin-based camera matrix.
    /// </summary>
    private HorizonBounds relative(HorizonBounds box,float margin=1){var camera=api.World.Player.Entity.CameraPos;return new HorizonBounds(box.MinX-margin,box.MinY-margin,box.MinZ-margin,box.MaxX+margin,box.MaxY+margin,box.MaxZ+margin).Offset(-camera.X,-camera.Y,-camera.Z);}
    private void cull(){
        // Occlusion is used only when the camera is at least one block above the terrain height at
        // the player's position.
        var camera=api.World.Player.Entity.CameraPos;var player=api.World.Player.Entity.Pos.AsBlockPos;bool hide=camera.Y>=api.World.BlockAccessor.GetTerrainMapheightAt(player)+1;candidates.Clear();
        for(int index=0;index<selected.Count;index++){var selection=selected[index];if(!selection.visible)continue;if(entryBounds(selection.key,selection.fallback) is not {} raw)continue;var box=relative(raw);candidates.Add((nearDistance(box),index,box));}
        drawnDetails.Clear();
        // Details enter culling only within the detail distance, and only for columns marked
        // complete by updateCoverage.
        foreach(var (key,tile) in details)if(tile.Bounds is {} worldBounds&&detailDistanceSquared(key)<=(double)settings.DetailDistance*settings.DetailDistance&&
            completeDetails.Contains((key.X,key.Z))){
            var box=relative(worldBounds.Offset(key.X*32,key.Y*32,key.Z*32));
            if(frustum.Classify(box)!=HorizonVisibility.Outside){drawnDetails.Add((key,tile));candidates.Add((nearDistance(box),-drawnDetails.Count,box));}
        }
        // Nearest first, so each candidate is tested only against occluders from boxes closer to
        // the camera.
        candidates.Sort((a,b)=>a.distance.CompareTo(b.distance));
        occlusion.Reset();drawn.Clear();hiddenDetails.Clear();
        foreach(var candidate in candidates){int owner=candidate.owner;var box=candidate.bounds;
            bool covered=hide&&occlusion.IsHidden(box);
            // Detail boxes can be hidden but never occlude.
            if(owner<0){if(covered)hiddenDetails.Add(-owner-1);continue;}
            var selection=selected[owner];var tile=tiles[selection.key];
            // A tile with a positive floor adds an occluder shrunk by one block, with its top one
            // block below the floor, relative to the camera height.
            if(hide&&tile.Floor>0&&entryBounds(selection.key,selection.fallback) is {} region)occlusion.AddOccluder(relative(region,-1),(float)(tile.Floor-1-camera.Y));
            // A hidden tile still contributes its occluder above, so tiles behind it can be hidden
            // too.
            if(!covered)drawn.Add((selection.key,selection.fallback,selection.fade));
        }
        // Compacts drawnDetails in place, keeping order and dropping hidden entries.
        if(hiddenDetails.Count>0){int write=0;for(int read=0;read<drawnDetails.Count;read++)if(!hiddenDetails.Contains(read))drawnDetails[write++]=drawnDetails[read];drawnDetails.RemoveRange(write,drawnDetails.Count-write);}
    }
    /// <summary>
    /// Horizontal distance from the camera, at the origin, to a camera-relative box; zero when the
    /// camera is inside it in XZ.
    /// </summary>
    private static float nearDistance(HorizonBounds box){float x=Math.Max(0,Math.Max(box.MinX,-box.MaxX));float z=Math.Max(0,Math.Max(box.MinZ,-box.MaxZ));return MathF.Sqrt(x*x+z*z);}
    private bool canDraw(TileKey key)=>drawable.Contains(key);
    /// <summary>
    /// Walks from key up through its ancestors, recomputing drawable, the world-space extents union
    /// and availability. Each level depends on the level below, so a change must be propagated this
    /// way.
    /// </summary>
    private void updateDrawable(TileKey key){
        for(;key.Level<=HorizonProtocol.MaxLevel;key=key.Parent){
            bool ready=tiles.ContainsKey(key);
            if(!ready&&key.Level>0){ready=true;for(int index=0;index<4;index++){var child=key.Child(index);if(child.Valid(info!.SizeX,info.SizeZ)&&!drawable.Contains(child))ready=false;}}
            if(ready)drawable.Add(key);else drawable.Remove(key);
            var value=tiles.TryGetValue(key,out var present)&&present.DrawBounds is {} bounds?bounds.Offset(key.OriginX,0,key.OriginZ):(HorizonBounds?)null;
            for(int index=0;index<4&&key.Level>0;index++)if(extents.TryGetValue(key.Child(index),out var child))value=value==null?child:value.Value.Union(child);
            if(value!=null)extents[key]=value.Value;else extents.Remove(key);
            bool isAvailable=tiles.ContainsKey(key);
            if(!isAvailable&&key.Level>0)for(int index=0;index<4;index++)isAvailable|=available.Contains(key.Child(index));
            if(isAvailable)available.Add(key);else available.Remove(key);
        }
    }
    private void updateCoverage(){
        // Centers the 256-column window so the player's column lands at index 128.
        var center=api.World.Player.Entity.Pos;maskX=(int)center.X/32-128;
        maskZ=(int)center.Z/32-128;
        Array.Clear(coverage);columns.Clear();
        foreach(var key in details.Keys)columns.Add((key.X,key.Z));loadedChunks.Clear();loadedMaps.Clear();var world=((ClientMain)api.World).WorldMap;long columnsX=world.index3dMulX,columnsZ=world.index3dMulZ;
        // Snapshots the game's chunk table under the game's own lock, so the rest of the method
        // works on copies.
        lock(chunksLock.GetValue(world)!)foreach(var (index,loaded) in (Dictionary<long,ClientChunk>)chunksField.GetValue(world)!){
            // The packed index decodes as x = index mod mulX, z = (index / mulX) mod mulZ, y =
            // (index / mulX) / mulZ. With both multipliers 1024, 3*1024*1024 + 5*1024 + 7 gives
            // (7, 3, 5).
            var key=((int)(index%columnsX),(int)((index/columnsX)/columnsZ),(int)((index/columnsX)%columnsZ));loadedChunks[key]=loaded;
            if(loaded.MapChunk!=null)loadedMaps[(key.Item1,key.Item3)]=loaded.MapChunk;
        }
        foreach(var key in loadedMaps.Keys)columns.Add(key);
        completeDetails.Clear();liveColumns.Clear();LiveDistance=0;
        foreach(var column in columns){
            var map=loadedMaps.GetValueOrDefault(column);bool hadTop=columnTops.TryGetValue(column,out int top);
            // The top only grows; map data raises it to the highest 32-block chunk that holds
            // blocks.
            if(map!=null)top=Math.Max(top,map.YMax/32);
            // A column can be complete only if its top is known from an earlier capture or disk
            // load.
            bool verticalComplete=hadTop;bool live=map!=null;
            double dx=column.Item1*32+16-center.X,dz=column.Item2*32+16-center.Z;
            for(int cy=0;cy<=top;cy++){
                var chunk=loadedChunks.GetValueOrDefault((column.Item1,cy,column.Item2));
                if(hadTop&&chunk is IClientChunk client&&client.LoadedFromServer&&chunk.Empty)
                    // Empty halves complete the heightmap by contributing nothing.
                    for(int half=0;half<2;half++){var key=new DetailKey(column.Item1,cy,column.Item2,half==1);
                    // A blank record is stored and kept only when the store accepts the write.
                    // Such a record is never replaced by a disk read this session.
                    if(!details.ContainsKey(key)&&detailStore?.Write(new DetailCapture(key,[],0,top))==true){details[key]=new Tile([],0);freshDetails.Add(key);}}
                // A column is live only when every chunk from the bottom to the top is loaded and
                // already captured.
                live&=chunk!=null&&capture?.IsReady(chunk)==true;
                verticalComplete&=details.ContainsKey(new(column.Item1,cy,column.Item2,false))&&details.ContainsKey(new(column.Item1,cy,column.Item2,true));
            }
            // Live distance reaches 48 blocks past the farthest live column center.
            if(live){liveColumns.Add(column);LiveDistance=Math.Max(LiveDistance,(float)Math.Sqrt(dx*dx+dz*dz)+48f);}
            // Complete detail columns count only when not live and at least 32 blocks inside the
            // detail distance.
            bool full=verticalComplete&&!live&&dx*dx+dz*dz<=Math.Pow(settings.DetailDistance-32,2);
            if(full)completeDetails.Add(column);
            int x=column.Item1-maskX,z=column.Item2-maskZ;
            // The unsigned cast rejects columns on both sides of the window. The pixel packs live
            // into the low byte, complete into the second, and full alpha into the top byte.
            if((uint)x<256&&(uint)z<256)coverage[z*256+x]=(live?255:0)|(full?65280:0)|unchecked((int)0xff000000);
        }
        api.Render.LoadOrUpdateTextureFromRgba(coverage,false,0,ref coverageTexture);
    }
    /// <summary>
    /// Ends a cross-fade early, freeing the outgoing mesh and its share of the byte count.
    /// </summary>
    private void finishReplacement(Tile tile){if(tile.Previous==null)return;terrainBytes-=tile.Previous.MeshBytes;tile.Previous.Dispose();tile.Previous=null;}
    private void replaceTile(TileKey key,Tile tile){
        if(tiles.Remove(key,out var old)){
            finishReplacement(old);terrainBytes-=old.MeshBytes;tile.Shown=old.Shown;
            // The old mesh is kept for a cross-fade only if it was on screen within the last two
            // frames and both fit the terrain budget. The new tile inherits Shown so it does not
            // fade in from zero.
            if(old.Shown>=0&&old.Used>=frame-2&&terrainBytes+tile.MeshBytes+old.MeshBytes<=(long)settings.TerrainMegabytes<<20){tile.Previous=old;tile.Replaced=renderTime;}else old.Dispose();
        }
        // tileVersion lets shadow cascades notice terrain changes.
        tiles[key]=tile;tileVersion++;updateDrawable(key);
        // Bytes includes any kept Previous, which the old tile's MeshBytes no longer counts.
        terrainBytes+=tile.Bytes;
    }
    private void trim(){
        // First frees outgoing fade meshes until under budget.
        foreach(var tile in tiles.Values){if(terrainBytes<=(long)settings.TerrainMegabytes<<20)break;finishReplacement(tile);}
        // Eviction order puts first tiles that are not uncovered leaves, then tiles unused in the
        // last two frames, then unplanned tiles, then farther tiles, then lower levels.
        foreach(var item in tiles.OrderBy(p=>leaves.Contains(p.Key)&&!coveredTiles.Contains(p.Key)).ThenBy(p=>p.Value.Used>=frame-2).ThenBy(p=>wanted.Contains(p.Key)).ThenByDescending(p=>requestPriority(p.Key)).ThenBy(p=>p.Key.Level).ToArray()){
            if(terrainBytes<=(long)settings.TerrainMegabytes<<20)break;
            // Roots are never evicted, so every area keeps at least coarse terrain.
            if(roots.Contains(item.Key))continue;
            if(item.Value.Used>=frame-2){
                // A recently drawn tile may go only if some ancestor tile remains to fill its
                // area.
                var ancestor=item.Key.Parent;while(ancestor.Level<HorizonProtocol.MaxLevel&&!tiles.ContainsKey(ancestor))ancestor=ancestor.Parent;
                if(!tiles.ContainsKey(ancestor))continue;
            }
            tiles.Remove(item.Key);updateDrawable(item.Key);terrainBytes-=item.Value.Bytes;item.Value.Dispose();
        }
        // Detail columns are evicted whole, farthest from the camera first. This continues while
        // over the detail budget or 32768 entries, and any column beyond twice the detail distance
        // goes regardless.
        foreach(var column in columnTops.Keys.OrderByDescending(c=>detailDistanceSquared(new DetailKey(c.Item1,0,c.Item2,false))).ToArray())
            if(detailBytes>(long)settings.DetailMegabytes<<20||details.Count>32768||detailDistanceSquared(new DetailKey(column.Item1,0,column.Item2,false))>=Math.Pow(settings.DetailDistance*2,2)){
                foreach(var item in details.Where(p=>p.Key.X==column.Item1&&p.Key.Z==column.Item2).ToArray()){
                    details.Remove(item.Key);freshDetails.Remove(item.Key);detailBytes-=item.Value.Bytes;item.Value.Dispose();
                }
                completeDetails.Remove(column);columnTops.Remove(column);
            }
    }
    private double detailDistanceSquared(DetailKey key){var camera=api.World.Player.Entity.CameraPos;double dx=key.X*32+16-camera.X,dz=key.Z*32+16-camera.Z;return dx*dx+dz*dz;}
    /// <summary>
    /// Moves CPU meshes into shared pools at the given origin and returns a tile with an estimated
    /// byte cost and local bounds.
    /// </summary>
    private Tile upload(List<HorizonMeshPart> parts,int x,int y,int z,bool detail,int size=0,ushort[]? ground=null,ushort[]? parentGround=null){
        // Height arrays count two bytes per entry.
        var result=new List<GpuPart>(parts.Count);long bytes=(ground?.Length??0)*2+(parentGround?.Length??0)*2;HorizonBounds? bounds=null;
        try{
            int stride=detail?HorizonSections.Stride:HorizonRects.Stride;
            int indexBytes=detail?HorizonSections.QuadBytes:HorizonRects.QuadBytes;
            foreach(var part in parts){bounds=HorizonBounds.Include(bounds,part.Mesh.xyz,part.Mesh.VerticesCount);
                // Widens the Y bounds by the per-vertex custom floats, which hold heights, so
                // culling still covers vertices when they use them.
                if(part.Mesh.CustomFloats!=null&&bounds!=null){var raw=bounds.Value;var heights=part.Mesh.CustomFloats.Values.AsSpan(0,part.Mesh.VerticesCount);float low=raw.MinY,high=raw.MaxY;foreach(float height in heights){low=Math.Min(low,height);high=Math.Max(high,height);}bounds=new(raw.MinX,low,raw.MinZ,raw.MaxX,high,raw.MaxZ);}
                var pools=poolsFor(detail,part.Atlas,part.Water,part.Foliage);var mesh=pools.Add(part.Mesh,x,y,z,size);result.Add(new(pools,mesh,part.Atlas,part.Water,part.Foliage));int vertexCount=mesh.Range.VertexEnd-mesh.Range.VertexStart;
                // Each part costs its vertex stride, index bytes per quad, and 16 bytes per pool
                // page touched, rounding pages up.
                bytes+=vertexCount*(long)stride+vertexCount/4*indexBytes+(vertexCount+HorizonPool.PageVertices-1)/HorizonPool.PageVertices*16;
            }
            // Tiles linked to a parent ground start fully morphed to the parent (0); others start
            // at 1.
            return new Tile(result,bytes){Updated=api.ElapsedMilliseconds,Bounds=bounds,Ground=ground,MorphSource=parentGround,Morph=parentGround==null?1:0};
        }catch{foreach(var item in result)item.Dispose();throw;}
        finally{foreach(var part in parts)part.Mesh.Dispose();}
    }
    /// <summary>
    /// Pools are created on first use. Terrain pools share the rect table; detail pools do not.
    /// </summary>
    private HorizonPools poolsFor(bool detail,int atlas,bool water,bool foliage)=>pools.TryGetValue((detail,atlas,water,foliage),out var value)?value:pools[(detail,atlas,water,foliage)]=new(detail?2048:512,water?32768:262144,detail?4096:16384,detail?null:rects);
    private void cullFaces(bool foliage){
        // Back faces are culled only for non-foliage parts in the terrain pass.
        if(shader==terrainShader&&!foliage)api.Render.GlEnableCullFace();else api.Render.GlDisableCullFace();
    }
    public void OnRenderFrame(float deltaTime,EnumRenderStage stage){
        // The far shadow stage only draws horizon casters into the game's shadow map.
        if(stage==EnumRenderStage.ShadowFar){castGameShadows();return;}
        // Before draws water depth, OIT draws water, and other stages draw terrain.
        shader=stage==EnumRenderStage.OIT?waterShader:stage==EnumRenderStage.Before?waterDepthShader:terrainShader;
        if(!IsReady||disposed||shader==null||!settings.Enabled||api.World.Player?.Entity?.Pos.Dimension!=0)return;
        // All per-frame bookkeeping runs in Before, the first stage this renderer draws in. Opaque
        // and OIT reuse its drawn lists.
        if(stage==EnumRenderStage.Before){
            frame++;renderTime=api.ElapsedMilliseconds;foreach(var nodePools in pools.Values)nodePools.NextFrame();
            // Cross-fades older than the fade time end here.
            foreach(var tile in tiles.Values)if(renderTime-tile.Replaced>=fadeMilliseconds)finishReplacement(tile);
            bool changed=false;var uploadTimer=Stopwatch.StartNew();
            // Parsing happens off the main thread; GPU creation remains within a hard per-frame budget.
            while(uploadTimer.Elapsed.TotalMilliseconds<2&&ready.TryDequeue(out var item)){
                // Results from an old atlas, or for tiles no longer planned, are discarded.
                // downloading is cleared only for the current revision, because a reload already
                // cleared it and a new job for the key may be running.
                if(item.revision!=atlasRevision||!wanted.Contains(item.key)||coveredTiles.Contains(item.key)){
                    if(item.revision==atlasRevision)downloading.Remove(item.key);if(item.meshes!=null)foreach(var part in item.meshes)part.Mesh.Dispose();continue;
                }
                // A failed network tile waits 30 seconds before it can be requested again; failed
                // cache reads get no delay.
                downloading.Remove(item.key);if(item.meshes==null){if(item.permanent)retryAt[item.key]=api.ElapsedMilliseconds+30000;continue;}
                retryAt.Remove(item.key);
                // The cost is updated unless this is a preview and a cost is already known.
                // Cache-loaded tiles have Updated pushed back past 30 seconds so requestTiles
                // treats them as due for a server check.
                var tile=upload(item.meshes,item.key.OriginX,0,item.key.OriginZ,false,item.key.Size,item.ground,item.parent);tile.Preview=item.preview;tile.Revision=item.sourceRevision;tile.Floor=item.floor;if(!tile.Preview||!costs.ContainsKey(item.key))costs[item.key]=tile.MeshBytes;if(!item.permanent)tile.Updated-=30001;replaceTile(item.key,tile);changed=true;
            }
            uploadTimer.Restart();
            // Captured chunk meshes go to disk and GPU while the store can write, or while there
            // is no store. A newer capture replaces an older mesh for the same key.
            while(uploadTimer.Elapsed.TotalMilliseconds<2&&detailStore?.CanWrite!=false&&capture?.TryTake(out var capturedDetail)==true){
                freshDetails.Add(capturedDetail.Key);detailStore?.Write(capturedDetail);var tile=upload(capturedDetail.Parts,capturedDetail.Key.X*32,capturedDetail.Key.Y*32,capturedDetail.Key.Z*32,true);
                if(details.Remove(capturedDetail.Key,out var old)){detailBytes-=old.Bytes;old.Dispose();}
                details[capturedDetail.Key]=tile;columnTops[(capturedDetail.Key.X,capturedDetail.Key.Z)]=capturedDetail.Top;detailBytes+=tile.Bytes;
            }
            while(uploadTimer.Elapsed.TotalMilliseconds<2&&detailStore?.TryTake(out var diskDetail)==true){
                // Disk copies never override a mesh captured this session or one already loaded.
                if(freshDetails.Contains(diskDetail.Key)||details.ContainsKey(diskDetail.Key)){foreach(var part in diskDetail.Parts)part.Mesh.Dispose();continue;}var tile=upload(diskDetail.Parts,diskDetail.Key.X*32,diskDetail.Key.Y*32,diskDetail.Key.Z*32,true);
                details[diskDetail.Key]=tile;columnTops[(diskDetail.Key.X,diskDetail.Key.Z)]=diskDetail.Top;detailBytes+=tile.Bytes;
            }
            // New tiles can unblock children waiting on their parent, so requests are refilled
            // here.
            if(changed)requestTiles();
            selected.Clear();
            frustum.Update(api.Render.CurrentProjectionMatrix,api.Render.CameraMatrixOriginf);
            // Selection restarts from the roots every frame, against the frustum just updated.
            if(info!=null)foreach(var root in roots)choose(root,collapse:false);
            cull();
        }
        // The coverage texture exists only after the first Tick has run updateCoverage.
        if(coverageTexture.TextureId==0)return;
        // The rect texture is recreated when the table's height changes, then refilled.
        if(rects.Changed){var pixels=rects.Pixels(out int height);if(rectTexture.Height!=height){rectTexture.Dispose();rectTexture=new(api,0,HorizonRects.Width,height);}api.Render.LoadOrUpdateTextureFromRgba(pixels,false,0,ref rectTexture);}
        if(stage==EnumRenderStage.Before)buildSunMap();
        // The game's active shader is stopped and restored in finally, even if drawing throws.
        var game=api.Render.CurrentActiveShader;game?.Stop();var platform=((ClientMain)api.World).Platform;
        try{
            if(stage==EnumRenderStage.Before){
                // The water-depth pass renders into the liquid-depth buffer at that buffer's own
                // size.
                platform.LoadFrameBuffer(EnumFrameBuffer.LiquidDepth);var target=api.Render.FrameBuffers[(int)EnumFrameBuffer.LiquidDepth];api.Render.GlViewport(0,0,target.Width,target.Height);
            }
            shader.Use();uniforms();
            if(stage==EnumRenderStage.Opaque)
                {api.Render.GlEnableCullFace();api.Render.GlToggleBlend(false);}else api.Render.GlDisableCullFace();
            shader.Uniform("detailPass",0f);
            // Entries still fading, morphing or cross-fading are drawn one at a time with their
            // own uniforms.
            foreach(var (key,region,fade)in drawn){
                if(settled((key,region,fade)))continue;var tile=tiles[key];
                // groundMorph is 1 for the child of a morph pair and -1 for its parent.
                bool morph=fade<1&&canMorph(region,region.Parent)&&(key==region||key==region.Parent);
                shader.Uniform("groundMorph",morph?key==region?1f:-1f:0);
                shader.Uniform("morphAmount",morph?tiles[region].Morph:1);
                shader.Uniform("tileFade",fade);
                shader.Uniform("tileBounds",(float)region.OriginX,(float)region.OriginZ,(float)(region.OriginX+region.Size),(float)(region.OriginZ+region.Size));
                float fadeIn=tile.Previous==null?1:Math.Clamp((renderTime-tile.Replaced)/fadeMilliseconds,0,1);
                if(tile.Previous!=null){
                    // The outgoing mesh takes the dither range fadeIn..1 and the new mesh
                    // 0..fadeIn, so each pixel shows one of the two.
                    shader.Uniform("tileDither",fadeIn,1);draw(tile.Previous);
                }
                shader.Uniform("tileDither",0f,fadeIn);draw(tile);
            }
            // Settled tiles are only queued and then drawn in one batch per pool, with neutral
            // uniforms and unbounded tile bounds.
            foreach(var(key,region,fade)in drawn)if(settled((key,region,fade)))queue(tiles[key]);
            shader.Uniform("groundMorph",0f);shader.Uniform("morphAmount",1f);shader.Uniform("tileFade",1f);
            shader.Uniform("tileBounds",float.MinValue,float.MinValue,float.MaxValue,float.MaxValue);
            shader.Uniform("tileDither",0f,1f);drawQueued(false);
            // Detail meshes are drawn without face culling.
            api.Render.GlDisableCullFace();shader.Uniform("detailPass",1f);
            foreach(var (key,tile)in drawnDetails)queue(tile);
            drawQueued(true);
        }finally{
            shader.Stop();if(stage==EnumRenderStage.Opaque){api.Render.GlEnableCullFace();api.Render.GlToggleBlend(true);}
            if(stage==EnumRenderStage.Before){
                // Restores the primary framebuffer and viewport after the water-depth pass.
                platform.UnloadFrameBuffer(EnumFrameBuffer.LiquidDepth);platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                var primary=api.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];api.Render.GlViewport(0,0,primary.Width,primary.Height);api.Render.GlEnableCullFace();
            }game?.Use();
        }
    }
    private void uniforms(){
        var camera=api.World.Player.Entity.CameraPos;var globals=api.Render.ShaderUniforms;
        // The projection is copied into a reusable array before upload.
        Array.Copy(api.Render.CurrentProjectionMatrix,projection,16);
        shader!.UniformMatrix("projectionMatrix",projection);shader.UniformMatrix("modelViewMatrix",api.Render.CameraMatrixOriginf);
        shader.Uniform("cameraPosition",(float)camera.X,(float)camera.Y,(float)camera.Z);
        var player=api.World.Player.Entity.Pos;shader.Uniform("morphCenter",(float)(player.X-camera.X),(float)(player.Z-camera.Z));
        shader.Uniform("morphSplit",(float)splitBase,settings.Quality*2f);
        shader.Uniform("ambientColor",api.Ambient.BlendedAmbientColor);shader.Uniform("pointLightQuantity",0);shader.Uniform("sunDirection",globals.LightPosition3D);
        shader.Uniform("shadowIntensity",globals.DropShadowIntensity);shader.Uniform("fogColor",api.Ambient.BlendedFogColor);shader.Uniform("haze",settings.Haze);
        shader.Uniform("nearFogDensity",api.Ambient.BlendedFogDensity);shader.Uniform("fogMinimum",api.Ambient.BlendedFogMin);
        shader.Uniform("flatFogDensity",globals.FlagFogDensity);
        shader.Uniform("flatFogStart",globals.FlatFogStartYPos-(float)camera.Y);
        shader.Uniform("maxDistance",(float)Math.Min(settings.Distance,info?.MaxDistance??settings.Distance));
        shader.Uniform("nearViewDistance",(float)ClientSettings.ViewDistance);shader.Uniform("coverageOrigin",(float)maskX,(float)maskZ);
        shader.Uniform("coverageSize",256f);
        shader.Uniform("time",globals.WaterFlowCounter);
        var primary=api.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];shader.Uniform("frameSize",(float)primary.Width,(float)primary.Height);
        var target=api.Render.FrameBuffers[(int)EnumFrameBuffer.LiquidDepth];
        // The water-depth pass renders at a different resolution, so dithering is scaled by the
        // primary-to-target size ratio.
        shader.Uniform("ditherScale",shader==waterDepthShader?(float)primary.Width/target.Width:1,shader==waterDepthShader?(float)primary.Height/target.Height:1);
        if(shader!=waterDepthShader){
            shader.BindTexture2D("liquidDepth",target.DepthTextureId,7);shader.Uniform("waterMurkColor",globals.WaterMurkColor);shader.Uniform("cameraUnderwater",globals.CameraUnderwater);shader.Uniform("zNear",globals.ZNear);shader.Uniform("zFar",globals.ZFar);
        }
        shader.Uniform("atlasSize",(float)api.BlockTextureAtlas.Size.Width,(float)api.BlockTextureAtlas.Size.Height);
        shader.Uniform("atlasPadding",api.BlockTextureAtlas.SubPixelPaddingX,api.BlockTextureAtlas.SubPixelPaddingY);
        shader.Uniform("blockTextureWidth",(float)((ClientMain)api.World).textureSize/api.BlockTextureAtlas.Size.Width);
        shader.Uniform("waterPass",shader!=terrainShader?1f:0f);
        if(shader==waterShader)shader.BindTexture2D("depthTexture",primary.DepthTextureId,3);
        shader.Uniform("seasonRel",globals.SeasonRel);shader.Uniform("seaLevel",globals.SeaLevel);
        shader.Uniform("atlasHeight",globals.BlockAtlasHeight);shader.Uniform("seasonTemperature",globals.SeasonTemperature);
        shader.Uniforms4("colorMapRects",globals.ColorMapRects4.Length/4,globals.ColorMapRects4);
        shader.BindTexture2D("colorMapTexture",api.BlockTextureAtlas.AtlasTextures[0].TextureId,1);
        shader.BindTexture2D("coverageTexture",coverageTexture.TextureId,2);
        shader.BindTexture2D("rectTexture",rectTexture.TextureId,4);
        shader.Uniform("horizonQuads",HorizonPools.PackedTextureUnit);
        shader.Uniform("horizonPages",6);
        // Shadow resources are created on first use by the terrain pass.
        if(shader==terrainShader)(shadows??=new(api)).Bind(shader,camera,shadowsEnabled);
    }
    private bool shadowsEnabled=>settings.Shadows&&ClientSettings.ShadowMapQuality>0;
    private void buildSunMap(){
        var globals=api.Render.ShaderUniforms;
        // Nothing is built without shadows enabled, a visible drop shadow, or the sun at least
        // slightly above the horizon.
        if(!shadowsEnabled||shadowShader==null||globals.DropShadowIntensity<=.01f||globals.LightPosition3D.Y<=.02f)return;
        var shadows=this.shadows??=new(api);
        var player=api.World.Player.Entity.CameraPos;
        if(shadows.Building==null){
            var sun=globals.LightPosition3D.Clone().Normalize();
            // A new cascade starts only when the shadow object reports one due, given the tile
            // version and time.
            var cascade=shadows.GetDue(sun,player,tileVersion,renderTime,Math.Min(settings.Distance,info!.MaxDistance));
            if(cascade==null)return;
            shadows.Start(cascade,sun,player,info!.SizeY,tileVersion,renderTime);gatherCasters(cascade.MinLevel,cascade.Radius,shadows.BuildCenter,shadows.Casters);
        }
        var game=api.Render.CurrentActiveShader;game?.Stop();
        api.Render.GLEnableDepthTest();api.Render.GLDepthMask(true);api.Render.GlDisableCullFace();
        shadows.LoadTarget();
        shadowShader.Use();shadowShader.UniformMatrix("shadowMatrix",shadows.BuildMatrix);shadowShader.Uniform("useCoverage",0f);shadowShader.Uniform("horizonPages",6);
        int quads=0;
        while(shadows.Next<shadows.Casters.Count&&quads<sunMapQuadsPerFrame)if(tiles.TryGetValue(shadows.Casters[shadows.Next++],out var tile))quads+=queueCaster(tile);
        drawCasters(shadows.BuildCenter);
        shadowShader.Stop();((ClientMain)api.World).Platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
        var primary=api.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];api.Render.GlViewport(0,0,primary.Width,primary.Height);api.Render.GlEnableCullFace();
        // The build finishes once every gathered caster has been drawn.
        game?.Use();if(shadows.Next>=shadows.Casters.Count)shadows.Finish();
    }
    private void gatherCasters(int minLevel,float radius,Vec3d center,List<TileKey> into){
        var seen=new HashSet<TileKey>();
        foreach(var selection in selected){
            // Coarsens each selected tile up to minLevel while the parent tile exists, so fewer,
            // larger tiles cast.
            var key=selection.key;while(key.Level<minLevel&&tiles.ContainsKey(key.Parent))key=key.Parent;
            if(seen.Add(key)){double dx=Math.Max(0,Math.Max(key.OriginX-center.X,center.X-key.OriginX-key.Size));double dz=Math.Max(0,Math.Max(key.OriginZ-center.Z,center.Z-key.OriginZ-key.Size));if(dx*dx+dz*dz<=radius*radius)into.Add(key);}
        }
    }
    private int queueCaster(Tile tile){
        int quads=0;
        foreach(var part in tile.Parts)if(!part.Water){part.Mesh.Pool.Queue(part.Mesh.Range);quads+=(part.Mesh.Range.VertexEnd-part.Mesh.Range.VertexStart)/4;}
        return quads;
    }
    /// <summary>
    /// Only terrain pools without water cast shadows.
    /// </summary>
    private void drawCasters(Vec3d center){foreach(var pair in pools){var (detail,_,water,_)=pair.Key;var nodePools=pair.Value;if(!detail&&!water)nodePools.Draw(shadowShader!,center);}}
    private readonly List<TileKey> gameCasters=[];
    private readonly float[] gameShadowMatrix=new float[16];
    private void updateGameCasters(){
        gameCasters.Clear();var globals=api.Render.ShaderUniforms;var sun=globals.LightPosition3D;
        if(!shadowsEnabled||sun==null||sun.Y<=.02f)return;
        var center=api.World.Player.Entity.Pos;
        // Slope is the sun's elevation tangent, with the horizontal length floored to avoid
        // dividing by zero.
        double slope=sun.Y/Math.Max(Math.Sqrt(sun.X*sun.X+sun.Z*sun.Z),1e-6);
        double range=globals.ShadowRangeFar+64f;
        var seen=new HashSet<TileKey>();
        var candidates=new List<(double distance,TileKey key)>();
        foreach(var selection in selected){
            // Tiles beyond the far shadow range plus 64 are coarsened up to level 4, nearer ones
            // up to level 2.
            var key=selection.key;int ceiling=requestPriority(key)>range?4:2;while(key.Level<ceiling&&tiles.ContainsKey(key.Parent))key=key.Parent;
            if(!seen.Add(key)||!tiles.TryGetValue(key,out var tile)||tile.Bounds is not {} bounds)continue;
            double distance=Math.Max(0,requestPriority(key)-range);
            // A tile beyond range casts only if its center lies toward the sun and its top is high
            // enough to reach. With a slope of 0.577, a tile 200 blocks out needs its top within
            // 96 blocks of reaching 115.5 blocks above the player.
            if(distance>0&&((key.OriginX+key.Size/2-center.X)*sun.X+(key.OriginZ+key.Size/2-center.Z)*sun.Z<=0||bounds.MaxY-center.Y+96<distance*slope))continue;
            candidates.Add((distance,key));
        }
        int quads=0;
        foreach(var (_,key) in candidates.OrderBy(pair=>pair.distance)){
            foreach(var part in tiles[key].Parts)if(!part.Water)quads+=(part.Mesh.Range.VertexEnd-part.Mesh.Range.VertexStart)/4;
            // Nearest first; adding stops at the first tile that would take the total past the
            // quad cap.
            if(quads>gameShadowQuads)return;gameCasters.Add(key);
        }
    }
    private void castGameShadows(){
        // OpenGL capability ids for face culling and depth clamping. Depth clamping keeps casters
        // beyond the shadow frustum's depth range from being clipped away.
        const int cullFace=2884,depthClamp=34383;
        var globals=api.Render.ShaderUniforms;
        if(gameCasters.Count==0||!shadowsEnabled||!IsReady||disposed||shadowShader==null||!settings.Enabled||globals.DropShadowIntensity<=.01f||api.World.Player?.Entity?.Pos.Dimension!=0)return;
        var game=api.Render.CurrentActiveShader;game?.Stop();
        bool cull=HorizonGl.IsEnabled(cullFace);
        HorizonGl.SetCapability(depthClamp,true);HorizonGl.SetCapability(cullFace,false);
        var camera=api.World.Player.Entity.CameraPos;
        // Uses the game's current shadow-pass projection and modelview, so casters land in the
        // game's shadow map.
        Mat4f.Mul(gameShadowMatrix,api.Render.CurrentProjectionMatrix,api.Render.CurrentModelviewMatrix);
        // The coverage texture is bound with useCoverage set, unlike the sun-map pass.
        shadowShader.Use();shadowShader.UniformMatrix("shadowMatrix",gameShadowMatrix);shadowShader.Uniform("useCoverage",1f);
        shadowShader.Uniform("cameraPosition",(float)camera.X,(float)camera.Y,(float)camera.Z);
        shadowShader.Uniform("coverageOrigin",(float)maskX,(float)maskZ);shadowShader.Uniform("coverageSize",256f);
        shadowShader.BindTexture2D("coverageTexture",coverageTexture.TextureId,2);shadowShader.Uniform("horizonPages",6);
        foreach(var key in gameCasters)if(tiles.TryGetValue(key,out var tile))queueCaster(tile);
        drawCasters(camera);
        shadowShader.Stop();HorizonGl.SetCapability(depthClamp,false);
        // Face culling is restored only if it was on before.
        if(cull)HorizonGl.SetCapability(cullFace,true);
        game?.Use();
    }
    /// <summary>
    /// A selection is settled when fully faded in, drawn in its own region, and not cross-fading a
    /// replacement.
    /// </summary>
    private bool settled((TileKey key,TileKey fallback,float fade)selection)=>selection.fade>=1&&selection.key==selection.fallback&&tiles[selection.key].Previous==null;
    /// <summary>
    /// Water parts go to the water passes and the rest to terrain. Parts with an atlas index
    /// outside the current atlas are skipped.
    /// </summary>
    private void queue(Tile tile){foreach(var part in tile.Parts)if(part.Water==(shader!=terrainShader)&&(uint)part.Atlas<api.BlockTextureAtlas.AtlasTextures.Count)part.Mesh.Pool.Queue(part.Mesh.Range);}
    private void draw(Tile tile){foreach(var part in tile.Parts)if(part.Water==(shader!=terrainShader)&&(uint)part.Atlas<api.BlockTextureAtlas.AtlasTextures.Count){cullFaces(part.Foliage);shader!.BindTexture2D("terrainTexture",api.BlockTextureAtlas.AtlasTextures[part.Atlas].TextureId,0);part.Mesh.Pool.Queue(part.Mesh.Range);part.Pools.Draw(shader,api.World.Player.Entity.CameraPos);}}
    private void drawQueued(bool detail){foreach(var pair in pools){var (d,atlas,water,foliage)=pair.Key;var nodePools=pair.Value;if(d==detail&&water==(shader!=terrainShader)&&(uint)atlas<api.BlockTextureAtlas.AtlasTextures.Count){if(!detail)cullFaces(foliage);shader!.BindTexture2D("terrainTexture",api.BlockTextureAtlas.AtlasTextures[atlas].TextureId,0);nodePools.Draw(shader,api.World.Player.Entity.CameraPos);}}}
    public void Dispose(){
        // Cancelling and then waiting for every task ensures no background job touches the stores
        // or queue after they are disposed.
        disposed=true;cancellation.Cancel();capture?.Dispose();detailStore?.Dispose();Task.WhenAll(tasks).GetAwaiter().GetResult();
        while(ready.TryDequeue(out var item))if(item.meshes!=null)foreach(var part in item.meshes)part.Mesh.Dispose();
        foreach(var tile in tiles.Values)tile.Dispose();foreach(var tile in details.Values)tile.Dispose();foreach(var pool in pools.Values)pool.Dispose();terrainShader?.Dispose();waterShader?.Dispose();waterDepthShader?.Dispose();shadowShader?.Dispose();shadows?.Dispose();coverageTexture.Dispose();rectTexture.Dispose();jobs.Dispose();cancellation.Dispose();
    }
}
