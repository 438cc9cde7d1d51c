// Stand-in for the game: dialogs, composers, controls, fonts and rich text, as far as the mod's
// calls reach. No drawing: a composed dialog is a list of elements the host can show and operate.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { CenterMiddle }

    public sealed class ElementBounds
    {
        public double X, Y, Width, Height, Padding;
        public EnumDialogArea Alignment;
        public static ElementBounds Fixed(double x, double y, double width, double height) => new() { X = x, Y = y, Width = width, Height = height };
        public ElementBounds WithFixedPadding(double padding) { Padding = padding; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new();
    }

    public static class GuiStyle
    {
        public const double ElementToDialogPadding = 20;
    }

    public sealed class CairoFont
    {
        public double FontSize;
        public static CairoFont WhiteSmallText() => new() { FontSize = 14 };
    }

    public class RichTextComponentBase
    {
        public string DisplayText;
    }

    /// <summary>
    /// Richtextify drops every tag and keeps each non-empty run of text between tags, HTML-decoded,
    /// as one plain component; the game's VTML parser turns tags into formatting, links and icons
    /// instead.
    /// </summary>
    public static class VtmlUtil
    {
        /// <summary>Splits markup into text components: tags become their own (empty-text) breaks, text between them is kept.</summary>
        public static RichTextComponentBase[] Richtextify(ICoreClientAPI capi, string vtml, CairoFont font)
            => System.Text.RegularExpressions.Regex.Split(vtml, "<[^>]*>").Where(part => part.Length > 0)
                .Select(part => new RichTextComponentBase { DisplayText = System.Net.WebUtility.HtmlDecode(part) }).ToArray();
    }

    public class GuiElement
    {
        public string Kind, Key, Text;
        public ElementBounds Bounds;
    }

    public sealed class GuiElementSwitch : GuiElement
    {
        public Action<bool> OnToggled;
        public bool On;
        public void SetValue(bool on) => On = on;
        /// <summary>A player's click: the switch takes the value and its handler runs.</summary>
        public void Toggle(bool on) { On = on; OnToggled?.Invoke(on); }
    }

    public sealed class GuiElementSlider : GuiElement
    {
        public Func<int, bool> OnNewValue;
        public int Value, Min, Max = 100, Step = 1;
        public string Unit;
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            Value = currentValue; Min = minValue; Max = maxValue; Step = Math.Max(1, step); Unit = unit;
        }
        /// <summary>A player's drag: the slider holds the value to its range and steps, then its handler runs.</summary>
        public void Drag(int value)
        {
            value = Math.Clamp(value, Min, Max);
            Value = Math.Min(Max, Min + (int)Math.Round((value - Min) / (double)Step) * Step);
            OnNewValue?.Invoke(Value);
        }
    }

    public sealed class GuiComposer : IDisposable
    {
        public readonly string Name;
        public readonly List<GuiElement> Elements = [];
        public GuiComposer(string name) => Name = name;
        GuiComposer add(GuiElement element) { Elements.Add(element); return this; }
        public GuiComposer AddShadedDialogBG(ElementBounds bounds) => add(new GuiElement { Kind = "background", Bounds = bounds });
        /// <summary>
        /// The onClose callback is ignored here, so nothing can run it; in the game the title bar's
        /// close button calls it.
        /// </summary>
        public GuiComposer AddDialogTitleBar(string text, Action onClose) => add(new GuiElement { Kind = "title", Text = text });
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds) => add(new GuiElement { Kind = "text", Text = text, Bounds = bounds });
        public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key) => add(new GuiElementSwitch { Kind = "switch", Key = key, OnToggled = onToggle, Bounds = bounds });
        public GuiComposer AddSlider(Func<int, bool> onNewSliderValue, ElementBounds bounds, string key) => add(new GuiElementSlider { Kind = "slider", Key = key, OnNewValue = onNewSliderValue, Bounds = bounds });
        /// <summary>
        /// Compose does no layout or drawing and returns the same composer; in the game it
        /// calculates bounds and renders the elements.
        /// </summary>
        public GuiComposer Compose() => this;
        public GuiElementSwitch GetSwitch(string key) => Elements.OfType<GuiElementSwitch>().FirstOrDefault(e => e.Key == key);
        public GuiElementSlider GetSlider(string key) => Elements.OfType<GuiElementSlider>().FirstOrDefault(e => e.Key == key);
        public void Dispose() { }
    }

    public sealed class GuiApi
    {
        public readonly List<GuiDialog> OpenedGuis = [];
        /// <summary>
        /// The bounds are ignored; the game's composer uses them as the dialog's bounds.
        /// </summary>
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(dialogName);
    }

    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        bool opened;
        public GuiComposer SingleComposer { get; set; }
        protected GuiDialog(ICoreClientAPI capi) => this.capi = capi;
        public abstract string ToggleKeyCombinationCode { get; }
        public virtual void OnGuiOpened() { }
        public bool IsOpened() => opened;
        public bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }
        public bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            return true;
        }
        public void Dispose()
        {
            TryClose();
            SingleComposer?.Dispose();
        }
    }
}
