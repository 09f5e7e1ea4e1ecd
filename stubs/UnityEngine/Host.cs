// Stand-in for the Unity player (not Unity itself): runs frames about 60 times a second, and
// takes a player's commands one a line: screen, click TEXT, click#N TEXT, hover TEXT,
// type NAME TEXT, key KEYCODE, wait SECONDS, quit. After each command it runs frames for half a
// second. `screen` prints what a player sees, top canvas first.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Host
    {
        private const float FrameTime = 1f / 60;
        private static readonly FrameContext context = new FrameContext();
        private static float lastFrame = -1;
        private static GameObject hovered;

        /// <summary>Continuations of awaits made during a frame run at the start of the next one.</summary>
        private class FrameContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;
        }

        public static void Frame()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Application.isPlaying = true;
                float now = (float)Time.Clock.Elapsed.TotalSeconds;
                Time.deltaTime = lastFrame < 0 ? FrameTime : Math.Min(now - lastFrame, 1f / 3);
                lastFrame = now;
                Time.time = now;
                Time.frameCount++;
                Input.Down.Clear();
                Input.Down.UnionWith(Input.Pending);
                Input.Pending.Clear();
                int n = context.queue.Count;
                while (n-- > 0 && context.queue.TryDequeue(out var work))
                {
                    try { work.Item1(work.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                World.Frame();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static void RunFor(float seconds)
        {
            var start = Time.Clock.Elapsed.TotalSeconds;
            do
            {
                var frameStart = Time.Clock.Elapsed.TotalSeconds;
                Frame();
                int rest = (int)((frameStart + FrameTime - Time.Clock.Elapsed.TotalSeconds) * 1000);
                if (rest > 0) Thread.Sleep(rest);
            } while (Time.Clock.Elapsed.TotalSeconds - start < seconds && !Application.quitRequested);
        }

        /// <summary>Destroys every object at once and forgets input and the PlayerPrefs cache (for tests).</summary>
        public static void Reset()
        {
            World.Clear();
            Input.Pending.Clear();
            Input.Down.Clear();
            while (context.queue.TryDequeue(out _)) { }
            PlayerPrefs.Forget();
            Application.quitRequested = false;
            hovered = null;
        }

        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            RunFor(0.5f);
            while (!Application.quitRequested)
            {
                if (lines.TryTake(out var line))
                {
                    if (line.Trim() == "quit") break;
                    output.Write(Execute(line));
                    output.Flush();
                }
                else if (lines.IsCompleted) break;
                else RunFor(FrameTime);
            }
            World.Clear();
            Application.isPlaying = false;
        }

        /// <summary>Runs one command with the frame's context, as Unity runs input on its main thread.</summary>
        public static string Execute(string command)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try { return Command(command.Trim()); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        private static string Command(string command)
        {
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string arg = space < 0 ? "" : command.Substring(space + 1).Trim();
            string result = "";
            int nth = 1;
            if (verb.StartsWith("click#") && int.TryParse(verb.Substring(6), out nth)) verb = "click";

            switch (verb)
            {
                case "": return "";
                case "screen": result = Screen(); break;
                case "quit": Application.Quit(); return "";
                case "click": result = Click(arg, nth); break;
                case "hover": result = Hover(arg); break;
                case "type":
                    int cut = arg.IndexOf(' ');
                    string name = cut < 0 ? arg : arg.Substring(0, cut);
                    var field = Visible().Select(v => v.go.GetComponent<InputField>()).FirstOrDefault(f => f != null && f.name == name);
                    if (field == null) result = $"no input field named {name}\n";
                    else field.text = cut < 0 ? "" : arg.Substring(cut + 1);
                    break;
                case "key":
                    if (Enum.TryParse<KeyCode>(arg, true, out var key) && key != KeyCode.None) Input.Pending.Add(key);
                    else result = $"unknown key {arg}\n";
                    break;
                case "wait":
                    if (float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds)) RunFor(seconds);
                    else result = $"wait needs seconds, not {arg}\n";
                    break;
                default: return $"unknown command {verb} (screen, click, click#N, hover, type, key, wait, quit)\n";
            }
            RunFor(0.5f);
            return result;
        }

        private static string Click(string label, int nth)
        {
            var target = Clickables(label).Skip(nth - 1).FirstOrDefault();
            if (target == null) return $"nothing to click named {label}" + (nth > 1 ? $" (#{nth})" : "") + "\n";
            var button = target.GetComponent<Button>();
            if (button != null && !button.interactable) return $"{label} is not interactable\n";
            var data = new PointerEventData(null);
            // The click goes to every enabled pointer-click handler on the matched object itself,
            // and no raycast picks that object; Unity's event system raycasts and hands the click
            // to the first object up from the hit that has a handler.
            foreach (var handler in target.components.OfType<IPointerClickHandler>().ToList())
                if (handler is Behaviour b && b.isActiveAndEnabled) handler.OnPointerClick(data);
            return "";
        }

        private static string Hover(string label)
        {
            var target = Visible().Select(v => v.go)
                .FirstOrDefault(g => g.components.OfType<IPointerEnterHandler>().Any() && Matches(g, label));
            if (target == null) return $"nothing to hover named {label}\n";
            var data = new PointerEventData(null);
            // Enter and exit reach only the handlers on the two hovered objects themselves; Unity
            // also sends them to the parents the pointer enters or leaves along with the object.
            if (hovered != null && hovered != target)
                foreach (var h in hovered.components.OfType<IPointerExitHandler>().ToList()) h.OnPointerExit(data);
            hovered = target;
            foreach (var h in target.components.OfType<IPointerEnterHandler>().ToList()) h.OnPointerEnter(data);
            return "";
        }

        private static IEnumerable<GameObject> Clickables(string label) =>
            Visible().Select(v => v.go).Where(g => g.components.OfType<IPointerClickHandler>().Any(h => ((Behaviour)h).enabled) && Matches(g, label));

        private static bool Matches(GameObject go, string label) =>
            go.name == label || Texts(go).Any(t => t.Trim() == label) || string.Join(" ", Texts(go)) == label;

        private static IEnumerable<string> Texts(GameObject go) =>
            Own(go).Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Text>())
                .Where(t => t != null && t.enabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text.Trim().Replace("\n", " / "));

        /// <summary>The object and what lies inside it, less any button inside it: that one has its own label.</summary>
        private static IEnumerable<GameObject> Own(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().Where(c => c.gameObject.GetComponent<Button>() == null)
                .SelectMany(c => Own(c.gameObject)));

        /// <summary>The active root canvases, top first.</summary>
        private static List<Canvas> Canvases() =>
            World.GameObjects.Where(g => g.activeInHierarchy)
                .Select(g => g.GetComponent<Canvas>())
                .Where(c => c != null && c.enabled && !HasCanvasAbove(c.transform))
                .Select((c, i) => (c, i)).OrderByDescending(p => p.c.sortingOrder).ThenByDescending(p => p.i)
                .Select(p => p.c).ToList();

        private static bool HasCanvasAbove(Transform t)
        {
            for (var p = t.parent; p != null; p = p.parent)
                if (p.gameObject.GetComponent<Canvas>() != null) return true;
            return false;
        }

        /// <summary>
        /// The objects a player can see, top canvas first and in hierarchy order within a canvas.
        /// A full-screen raycast-target graphic hides what is drawn before it and every canvas below.
        /// </summary>
        private static List<(GameObject go, int depth, Canvas canvas)> Visible()
        {
            var result = new List<(GameObject, int, Canvas)>();
            foreach (var canvas in Canvases())
            {
                var nodes = new List<(GameObject, int, Canvas)>();
                Collect(canvas.gameObject, 0, canvas, nodes);
                int cover = nodes.FindLastIndex(n => IsCover(n.Item1));
                result.AddRange(nodes.Skip(Math.Max(cover, 0)));
                if (cover >= 0) break;
            }
            return result;
        }

        private static void Collect(GameObject go, int depth, Canvas canvas, List<(GameObject, int, Canvas)> nodes)
        {
            if (!go.activeSelf) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0) return;
            nodes.Add((go, depth, canvas));
            foreach (var child in go.transform.children.ToList()) Collect(child.gameObject, depth + 1, canvas, nodes);
        }

        private static bool IsCover(GameObject go)
        {
            var g = go.GetComponent<Graphic>();
            if (g == null || !g.enabled || !g.raycastTarget) return false;
            for (var t = go.transform; t != null && t.gameObject.GetComponent<Canvas>() == null; t = t.parent)
                if (!(t is RectTransform r) || r.anchorMin != Vector2.zero || r.anchorMax != Vector2.one) return false;
            return true;
        }

        /// <summary>
        /// What a player sees: texts, [Input: text] fields and &lt;label&gt; buttons, one a line; a
        /// short horizontal row on one line.
        /// </summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            var visible = Visible();
            var shown = new HashSet<GameObject>(visible.Select(v => v.go));
            Canvas current = null;
            foreach (var (go, depth, canvas) in visible)
            {
                if (go.transform.parent != null && shown.Contains(go.transform.parent.gameObject)) continue;
                foreach (var (line, indent) in Render(go, depth, shown, false))
                {
                    if (canvas != current) { current = canvas; sb.AppendLine($"== {canvas.name} =="); }
                    sb.Append(' ', Math.Min(indent, 12)).AppendLine(line);
                }
            }
            return sb.ToString();
        }

        /// <summary>The lines of one object and what lies inside it; inside a button only other buttons.</summary>
        private static List<(string, int)> Render(GameObject go, int depth, HashSet<GameObject> shown, bool buttonsOnly)
        {
            var lines = new List<(string, int)>();
            var field = go.GetComponent<InputField>();
            var button = go.GetComponent<Button>();
            var text = go.GetComponent<Text>();
            if (field != null && field.enabled)
            {
                if (!buttonsOnly) lines.Add(($"[{go.name}: {(field.contentType == InputField.ContentType.Password ? new string(field.asteriskChar, field.text.Length) : field.text)}]", depth));
                return lines;
            }
            if (button != null && button.enabled)
            {
                var texts = Texts(go).ToList();
                lines.Add(($"<{(texts.Count > 0 ? string.Join(" ", texts) : go.name)}>" + (button.interactable ? "" : " (disabled)"), depth));
                buttonsOnly = true;
            }
            else if (!buttonsOnly && IconRow(go) is string icons)
            {
                lines.Add((icons, depth));
                return lines;
            }
            else if (!buttonsOnly && text != null && text.enabled && !string.IsNullOrWhiteSpace(text.text))
                lines.Add(((StandsOut(go) ? "> " : "") + text.text.Trim().Replace("\n", " / "), depth));
            foreach (var child in go.transform.children.ToList())
                if (shown.Contains(child.gameObject)) lines.AddRange(Render(child.gameObject, depth + 1, shown, buttonsOnly));
            if (go.GetComponent<HorizontalLayoutGroup>() != null && lines.Count > 1 && lines.Sum(l => l.Item1.Length + 2) <= 100)
                return new List<(string, int)> { (string.Join("  ", lines.Select(l => l.Item1)), depth) };
            return lines;
        }

        /// <summary>A layout row of plain icons (images with no text), named one by one; faint ones are marked.</summary>
        private static string IconRow(GameObject go)
        {
            if (go.GetComponent<LayoutGroup>() == null) return null;
            var icons = go.transform.children.Select(c => c.gameObject).Where(g => g.activeSelf).ToList();
            if (icons.Count == 0 || icons.Any(g => g.transform.childCount > 0 || g.GetComponent<Image>() == null)) return null;
            return string.Join(" ", icons.Select(g => (g.GetComponent<Button>() != null ? $"<{g.name}>" : g.name)
                + (g.GetComponent<Image>().color.a < 0.5f ? "(faint)" : "")));
        }

        /// <summary>
        /// Whether the object, or the panel it lies on, is the one of a row of three or more panels
        /// whose colour differs from the rest, as the highlighted phase does.
        /// </summary>
        private static bool StandsOut(GameObject go)
        {
            for (var t = go.transform; t.parent != null && t.GetComponent<Canvas>() == null; t = t.parent)
            {
                var own = t.GetComponent<Image>();
                var others = t.parent.children.Where(c => c != t).Select(c => c.GetComponent<Image>()).ToList();
                if (own != null && others.Count >= 2 && others.All(o => o != null && o.color.Equals(others[0].color)) && !own.color.Equals(others[0].color))
                    return true;
            }
            return false;
        }
    }
}
