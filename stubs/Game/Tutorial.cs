// Stand-in for the game: the tutorial system (registered tutorials, steps, press steps completed by
// their hotkey, saved progress).
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Declares no members in this stub, unlike the game's interface of the same name, which gives
    /// access to the player's inventories and slots.
    /// </summary>
    public interface IPlayerInventoryManager { }
}

namespace Vintagestory.GameContent
{
    public abstract class TutorialStepBase
    {
        protected string code, text;
        protected internal int index;
        public string Code => code;
        public abstract bool Complete { get; }
        public abstract RichTextComponentBase[] GetText(CairoFont font);
        public abstract bool DoCheckPlayerInventory(IPlayerInventoryManager inventoryManager);
        public virtual bool OnHotkeyPressed(string hotkeyCode) => false;
        public abstract void Skip();
        public abstract void Restart();
        public abstract void FromJson(JsonObject job);
        public abstract void ToJson(JsonObject job);

        public static TutorialStepBase Press(ICoreClientAPI capi, string code, string text, string hotkeyCode)
            => new TutorialStepPress(capi, code, text, hotkeyCode);
    }

    /// <summary>A step completed when the player presses its hotkey while it is the current step.</summary>
    public sealed class TutorialStepPress : TutorialStepBase
    {
        readonly ICoreClientAPI capi;
        readonly string hotkeyCode;
        bool done;
        public TutorialStepPress(ICoreClientAPI capi, string code, string text, string hotkeyCode)
        {
            this.capi = capi; this.code = code; this.text = text; this.hotkeyCode = hotkeyCode;
        }
        public override bool Complete => done;
        public override RichTextComponentBase[] GetText(CairoFont font)
        {
            var mapping = capi.Input.HotKeys.TryGetValue(hotkeyCode, out var hotkey) ? hotkey.CurrentMapping.ToString() : hotkeyCode;
            return VtmlUtil.Richtextify(capi, Vintagestory.API.Config.Lang.Get("tutorialstep-numbered", index + 1, Vintagestory.API.Config.Lang.Get(text, mapping)), font);
        }
        public override bool DoCheckPlayerInventory(IPlayerInventoryManager inventoryManager) => false;
        public override bool OnHotkeyPressed(string hotkeyCode) => !done && (done = hotkeyCode == this.hotkeyCode);
        public override void Skip() => done = true;
        public override void Restart() => done = false;
        public override void FromJson(JsonObject job) => done = job[code]["done"].AsBool();
        public override void ToJson(JsonObject job)
        {
            if (done && job.Token is JObject token) token[code] = new JObject { ["done"] = true };
        }
    }

    public abstract class TutorialBase
    {
        protected ICoreClientAPI capi;
        protected List<TutorialStepBase> steps = [];
        public readonly string PageCode;
        protected TutorialBase(ICoreClientAPI capi, string pageCode) { this.capi = capi; PageCode = pageCode; }
        public IReadOnlyList<TutorialStepBase> Steps => steps;
        public TutorialStepBase CurrentStep => steps.FirstOrDefault(step => !step.Complete);
        protected abstract void initTutorialSteps();
        protected void addSteps(params TutorialStepBase[] added)
        {
            foreach (var step in added) { step.index = steps.Count; steps.Add(step); }
        }
        string progressFile => Path.Combine(capi.GetOrCreateDataPath("Tutorials"), PageCode + ".json");

        /// <summary>Creates the steps and reapplies saved progress.</summary>
        public void Init() { initTutorialSteps(); Load(); }

        public JsonObject Load()
        {
            var job = new JsonObject(File.Exists(progressFile) ? JToken.Parse(File.ReadAllText(progressFile)) : new JObject());
            foreach (var step in steps) step.FromJson(job);
            return job;
        }

        public void Save()
        {
            var job = new JsonObject(new JObject());
            foreach (var step in steps) step.ToJson(job);
            File.WriteAllText(progressFile, job.Token.ToString());
        }

        /// <summary>Each tick the current step checks the player; a step that completes is saved.</summary>
        public void OnStateUpdate()
        {
            if (CurrentStep?.DoCheckPlayerInventory(null) == true) Save();
        }

        public void OnHotkeyPressed(string hotkeyCode)
        {
            if (CurrentStep?.OnHotkeyPressed(hotkeyCode) == true) Save();
        }
    }

    public sealed class ModSystemTutorial : ModSystem
    {
        public readonly Dictionary<string, TutorialBase> Tutorials = [];
        public TutorialBase Active;
        /// <summary>Opens a tutorial: its steps are created and its progress loaded.</summary>
        public TutorialBase StartTutorial(string code)
        {
            Active = Tutorials[code];
            Active.Init();
            return Active;
        }
    }
}
