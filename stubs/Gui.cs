/*
 * Stand-in for the game's and Unity's immediate-mode GUI, not the game itself: each control that is
 * drawn prints one text line with its kind, its rect on screen, its text and its state. A click at a
 * point goes to the first control of the top window, drawn in the next frame, whose rect holds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class UIRoot
    {
        /// <summary>The screen that windows are centred on.</summary>
        public static readonly Vector2 ScreenSize = new Vector2(900f, 700f);
        public static Vector2 MousePosition = new Vector2(-1f, -1f);
        private static List<string> lines = new List<string>();
        private static Vector2? pendingClick;
        private static bool drawingTopWindow;
        private static Vector2 offset;
        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();

        /// <summary>Draws every open window once, handing the click, if any, to the top one.</summary>
        public static List<string> DrawFrame(Vector2? click = null)
        {
            lines = new List<string>();
            pendingClick = click;
            if (click.HasValue)
            {
                MousePosition = click.Value;
            }
            List<Window> windows = new List<Window>(Find.WindowStack.Windows);
            foreach (Window window in windows)
            {
                drawingTopWindow = window == windows[windows.Count - 1];
                offset = new Vector2(0f, 0f);
                Print("window", window.windowRect, window.Title);
                Push(window.windowRect.x, window.windowRect.y);
                Rect inRect = new Rect(Window.Margin, Window.Margin, window.windowRect.width - 2 * Window.Margin, window.windowRect.height - 2 * Window.Margin);
                window.DoWindowContents(inRect);
                Pop();
            }
            pendingClick = null;
            return lines;
        }

        internal static Rect OnScreen(Rect rect) => new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);

        internal static void Push(float x, float y)
        {
            offsets.Push(offset);
            offset = new Vector2(offset.x + x, offset.y + y);
        }

        internal static void Pop() => offset = offsets.Pop();

        internal static void Print(string kind, Rect rect, string text, string state = null)
        {
            lines.Add(kind + " " + OnScreen(rect) + " \"" + text + "\"" + (state == null ? "" : " " + state));
        }

        /// <summary>True once for the click, when it falls in the rect; x is then the click's offset in it.</summary>
        internal static bool TakeClick(Rect rect, out float x)
        {
            Rect screenRect = OnScreen(rect);
            x = 0f;
            if (!drawingTopWindow || !pendingClick.HasValue || !screenRect.Contains(pendingClick.Value))
            {
                return false;
            }
            x = pendingClick.Value.x - screenRect.x;
            pendingClick = null;
            return true;
        }
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => UIRoot.OnScreen(rect).Contains(UIRoot.MousePosition);
    }

    public static class Widgets
    {
        public static readonly Texture2D CheckboxOnTex = new Texture2D("checkbox on");
        public static readonly Texture2D CheckboxOffTex = new Texture2D("checkbox off");

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            // This stub only shifts later drawing by the scroll position, ignoring viewRect and
            // showScrollbars and clipping nothing to outRect, unlike RimWorld, which clips the
            // view and draws scrollbars through Unity's scroll view.
            UIRoot.Push(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y);
        }

        public static void EndScrollView() => UIRoot.Pop();

        public static void Label(Rect rect, string label) => UIRoot.Print("label", rect, label);

        public static void DrawHighlight(Rect rect) => UIRoot.Print("highlight", rect, "");

        public static void DrawTextureFitted(Rect outerRect, Texture2D tex, float scale) => UIRoot.Print("texture", outerRect, tex.name);

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => UIRoot.TakeClick(butRect, out _);

        public static bool ButtonText(Rect rect, string label)
        {
            UIRoot.Print("button", rect, label);
            return UIRoot.TakeClick(rect, out _);
        }
    }

    public class Listing_Standard
    {
        private const float LineHeight = 22f;
        public float verticalSpacing = 2f;
        private Rect listingRect;
        private float curY;

        public void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
            UIRoot.Push(rect.x, rect.y);
        }

        public void End() => UIRoot.Pop();

        public Rect GetRect(float height)
        {
            Rect rect = new Rect(0f, curY, listingRect.width, height);
            curY += height + verticalSpacing;
            return rect;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect rect = GetRect(LineHeight);
            if (UIRoot.TakeClick(rect, out _))
            {
                checkOn = !checkOn;
            }
            UIRoot.Print("checkbox", rect, label, (checkOn ? "on" : "off") + Tooltip(tooltip));
        }

        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            // Every label takes one 22-pixel line here and maxHeight is ignored, unlike RimWorld,
            // which sizes the line to the height of the wrapped text.
            UIRoot.Print("label", GetRect(LineHeight), label, tooltip.NullOrEmpty() ? null : Tooltip(tooltip).Trim());
        }

        public float Slider(float val, float min, float max)
        {
            Rect rect = GetRect(LineHeight);
            if (UIRoot.TakeClick(rect, out float x))
            {
                val = Mathf.Clamp(min + x / rect.width * (max - min), min, max);
            }
            UIRoot.Print("slider", rect, "", string.Format(CultureInfo.InvariantCulture, "value {0:0.##} range {1}-{2}", val, min, max));
            return val;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        public void GapLine(float gapHeight = 12f)
        {
            UIRoot.Print("line", new Rect(0f, curY + gapHeight / 2f, listingRect.width, 1f), "");
            curY += gapHeight;
        }

        public bool ButtonText(string label) => Widgets.ButtonText(GetRect(30f), label);

        private static string Tooltip(string tooltip) => tooltip.NullOrEmpty() ? "" : " tooltip \"" + tooltip + "\"";
    }

    public abstract class Window
    {
        public const float Margin = 18f;
        public Rect windowRect;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public virtual string Title => "";

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreClose()
        {
        }

        public void Close() => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public int Count => Windows.Count;

        /// <summary>Opens the window centred on the screen.</summary>
        public void Add(Window window)
        {
            Vector2 size = window.InitialSize;
            window.windowRect = new Rect((UIRoot.ScreenSize.x - size.x) / 2f, (UIRoot.ScreenSize.y - size.y) / 2f, size.x, size.y);
            Windows.Add(window);
        }

        public bool TryRemove(Window window)
        {
            if (!Windows.Remove(window))
            {
                return false;
            }
            window.PreClose();
            return true;
        }
    }

    /// <summary>The game's window for one mod's settings; closing it writes them.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override string Title => mod.SettingsCategory();

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 35f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(inRect.x, inRect.y + 40f, inRect.width, inRect.height - 40f));
        }

        public override void PreClose() => mod.WriteSettings();
    }

    public class Dialog_MessageBox : Window
    {
        private readonly string text;
        private readonly Action confirmedAct;

        public Dialog_MessageBox(string text, Action confirmedAct)
        {
            this.text = text;
            this.confirmedAct = confirmedAct;
        }

        public override Vector2 InitialSize => new Vector2(640f, 300f);

        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false)
        {
            // The destructive flag is ignored here; RimWorld uses it to mark the confirm button as
            // destructive.
            return new Dialog_MessageBox(text, confirmedAct);
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, inRect.height - 45f), text);
            float buttonWidth = inRect.width / 2f - 10f;
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 35f, buttonWidth, 35f), "Confirm"))
            {
                confirmedAct?.Invoke();
                Close();
            }
            if (Widgets.ButtonText(new Rect(inRect.xMax - buttonWidth, inRect.yMax - 35f, buttonWidth, 35f), "Cancel"))
            {
                Close();
            }
        }
    }
}
