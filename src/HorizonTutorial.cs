using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace BravaNix.Horizons;

/// <summary>Short optional walkthrough for distant terrain.</summary>
public sealed class HorizonTutorial(ICoreClientAPI api, HorizonClient client) : TutorialBase(api, "tutorial-aegishorizons")
{
    /// <summary>Client whose readiness decides the steps.</summary>
    HorizonClient horizon = client;
    /// <summary>
    /// Key in the tutorial registry; HorizonSystem stores this tutorial under it.
    /// </summary>
    public const string Code = "aegishorizons";
    public const string LinkProtocol = "aegishorizonstutorial";

    /// <summary>Rebuild created steps with the current server info and reapply saved progress.</summary>
    public void Refresh()
    {
        // Steps not created yet are built later with the current info.
        if (steps.Count == 0) return;
        // Rebuilding creates fresh uncompleted steps, and Load then reapplies saved progress to
        // them.
        initTutorialSteps();
        Load();
    }

    /// <summary>Mark the first incomplete display-only step as skipped.</summary>
    public void SkipCurrent()
    {
        // Only display-only steps can be skipped. A Press step first in line, or a finished
        // tutorial, leaves everything unchanged.
        if (steps.FirstOrDefault(step => !step.Complete) is HorizonTutorialStep step) step.Skipped = true;
    }

    /// <summary>Create settings reminders or a pre-conditions failure step.</summary>
    protected override void initTutorialSteps()
    {
        // Cleared first so refreshes replace steps rather than appending.
        steps.Clear();
        // Before the client is ready, a single unavailable step is shown; Refresh swaps in the
        // real steps once info arrives.
        if (!horizon.IsReady)
        {
            addSteps(new HorizonTutorialStep(capi, steps, "unavailable", "aegishorizons:tutorial-unavailable"));
            return;
        }
        // The finish text gets MaxDistance as its format argument.
        addSteps(
            TutorialStepBase.Press(capi, "toggle", "aegishorizons:tutorial-toggle", "aegishorizons-toggle"),
            TutorialStepBase.Press(capi, "settings", "aegishorizons:tutorial-settings", "aegishorizons-settings"),
            new HorizonTutorialStep(capi, steps, "finish", "aegishorizons:tutorial-finish", horizon.MaxDistance));
    }
}

/// <summary>Display-only tutorial step recording a human skip.</summary>
public sealed class HorizonTutorialStep : TutorialStepBase
{
    readonly ICoreClientAPI capi;
    readonly List<TutorialStepBase> steps;
    readonly object[] args;

    /// <summary>Set when the player skips via the tutorial link.</summary>
    public bool Skipped { get; set; }
    bool done;
    
    /// <summary>True once the step is done.</summary>
    public override bool Complete => done;

    /// <summary>Store the step's context, code and text.</summary>
    public HorizonTutorialStep(ICoreClientAPI capi, List<TutorialStepBase> steps, string code, string text, params object[] args)
    {
        this.capi = capi;
        this.steps = steps;
        // Code keys this step's entry in the saved progress.
        this.code = code;
        this.text = text;
        this.args = args;
    }
    
    /// <summary>Step text.</summary>
    public override RichTextComponentBase[] GetText(CairoFont font) =>
        VtmlUtil.Richtextify(capi, Lang.Get("tutorialstep-numbered", index + 1, Lang.Get(text, args)), font);
    
    /// <summary>Complete the step once skipped while it is the current one.</summary>
    public override bool DoCheckPlayerInventory(IPlayerInventoryManager inventoryManager)
    {
        // Display-only step: only a real human skip can complete it.
        if (done || !Skipped || steps.First(step => !step.Complete) != this) return false;
        // Reached only when this is the first incomplete step, so an early skip waits until
        // earlier steps finish.
        done = true;
        return true;
    }

    /// <summary>Complete this display-only step without awarding it again.</summary>
    public override void Skip() => done = true;

    /// <summary>Clear completion so the current step is eligible again.</summary>
    public override void Restart() => done = Skipped = false;

    /// <summary>Restore completion from tutorial progress.</summary>
    public override void FromJson(JsonObject job) => done = job[code]["done"].AsBool();

    /// <summary>Serialize this step state into the tutorial file.</summary>
    public override void ToJson(JsonObject job)
    {
        // Only completed steps are written; incomplete ones leave no entry.
        if (done && job.Token is JObject token) token[code] = new JObject { ["done"] = true };
    }
}
