// Stand-in for the device's input and screen: the text player runs frames on the main thread and,
// between frames, reads one command a line and prints what the screen shows.
//   show | click PATH | type PATH TEXT | toggle PATH | choose PATH INDEX | key KEYCODE
//   wait SECONDS | link URL | pause | resume | offline | online | quit
// PATH is a '/'-separated list of object names matched against the end of an object's path.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class TextPlayer
    {
        private const float FrameSeconds = 1f / 60f;
        private const float SettleSeconds = 0.2f;

        /// <summary>Runs frames and commands until "quit" or the end of input.</summary>
        public static void Run(TextReader input)
        {
            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            var busyUntil = Time.realtimeSinceStartup + SettleSeconds;
            while (true)
            {
                var frameStart = Time.realtimeSinceStartup;
                EngineLoop.RunFrame();
                if (Time.realtimeSinceStartup >= busyUntil)
                {
                    if (commands.IsCompleted) break;
                    if (commands.TryTake(out var command))
                    {
                        var wait = Execute(command.Trim());
                        if (wait < 0) break;
                        busyUntil = Time.realtimeSinceStartup + Math.Max(wait, SettleSeconds);
                    }
                }
                var rest = FrameSeconds - (Time.realtimeSinceStartup - frameStart);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            Application.Quit();
            EngineLoop.RunFrame();
        }

        /// <summary>Runs one command; gives the seconds to run frames before the next one, or -1 to quit.</summary>
        public static float Execute(string command)
        {
            if (command.Length == 0 || command.StartsWith("#")) return 0;
            var parts = command.Split(new[] { ' ' }, 2);
            var verb = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            Print("> " + command);
            try
            {
                switch (verb)
                {
                    case "show":
                        Print(Show());
                        return 0;
                    case "click":
                        Click(rest);
                        return 0;
                    case "type":
                        var split = rest.Split(new[] { ' ' }, 2);
                        Find<InputField>(split[0]).Type(split.Length > 1 ? split[1] : string.Empty);
                        return 0;
                    case "toggle":
                        Find<Toggle>(rest).OnPointerClick(new PointerEventData(EventSystem.current));
                        return 0;
                    case "choose":
                        var choice = rest.Split(' ');
                        if (choice.Length < 2 || !int.TryParse(choice[1], out var index)) throw new PlayerError("choose takes a path and an index");
                        Find<Dropdown>(choice[0]).value = index;
                        return 0;
                    case "key":
                        if (!Enum.TryParse(rest, true, out KeyCode key)) throw new PlayerError("unknown key " + rest);
                        Input.Press(key);
                        return 0;
                    case "wait":
                        if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) throw new PlayerError("wait takes seconds");
                        return seconds;
                    case "link":
                        Application.ActivateDeepLink(rest);
                        return 0;
                    case "pause":
                        Application.SetPaused(true);
                        return 0;
                    case "resume":
                        Application.SetPaused(false);
                        return 0;
                    case "offline":
                        Application.internetReachability = NetworkReachability.NotReachable;
                        return 0;
                    case "online":
                        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                        return 0;
                    case "quit":
                        return -1;
                    default:
                        Print("unknown command: " + verb);
                        return 0;
                }
            }
            catch (PlayerError e)
            {
                Print("! " + e.Message);
                return 0;
            }
            catch (Exception e)
            {
                // As the engine's event system does, a fault in a handler is logged and play goes on.
                Debug.LogException(e);
                return 0;
            }
        }

        private sealed class PlayerError : Exception
        {
            public PlayerError(string message) : base(message)
            {
            }
        }

        private static void Print(string text)
        {
            lock (Application.ScreenOutput)
            {
                Application.ScreenOutput.WriteLine(text);
                Application.ScreenOutput.Flush();
            }
        }

        private static void Click(string path)
        {
            // In Unity, a click goes only to the front-most raycast target under the pointer and
            // bubbles up to its nearest parent that has a click handler. Here the path picks the
            // target, and only an object with its own handler can be clicked.
            var target = Matching(path).FirstOrDefault(g => g.GetComponents<IPointerClickHandler>().Length > 0)
                         ?? throw new PlayerError("nothing to click at " + path);
            // In Unity, CanvasGroup.interactable set to false disables only Selectables, and
            // blocksRaycasts set to false lets the click pass through to what lies behind. Here
            // either one makes any target refuse the click.
            if ((target.GetComponent<Selectable>() is Selectable selectable && !selectable.IsInteractable()) || Blocked(target))
                throw new PlayerError(path + " is not interactable");
            foreach (var handler in target.GetComponents<IPointerClickHandler>())
                handler.OnPointerClick(new PointerEventData(EventSystem.current) { pointerPress = target });
        }

        private static T Find<T>(string path)
            => Matching(path).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null)
               ?? throw new PlayerError("no active " + typeof(T).Name + " at " + path);

        /// <summary>The active objects whose path ends with the given names, front-most (last drawn) first.</summary>
        private static System.Collections.Generic.IEnumerable<GameObject> Matching(string path)
        {
            var names = path.Split('/');
            // In Unity, an object under a CanvasGroup at alpha 0 still takes raycasts while
            // blocksRaycasts is on, but here it cannot be matched at all.
            return SceneManager.LoadedScenes().SelectMany(s => s.GetRootGameObjects())
                .SelectMany(r => r.Descendants(false))
                .Where(g => g.activeInHierarchy && Shown(g) && EndsWith(g, names))
                .Reverse();
        }

        /// <summary>A CanvasGroup at alpha 0 hides its object from the screen.</summary>
        private static bool Hidden(GameObject go) => go.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha <= 0f;

        /// <summary>
        /// Unlike Unity, a CanvasGroup with ignoreParentGroups does not stop this walk or the one
        /// in Blocked, so parent groups still apply.
        /// </summary>
        private static bool Shown(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Hidden(t.gameObject)) return false;
            return true;
        }

        private static bool Blocked(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup group && (!group.interactable || !group.blocksRaycasts)) return true;
            return false;
        }

        private static bool EndsWith(GameObject go, string[] names)
        {
            var t = go.transform;
            for (var i = names.Length - 1; i >= 0; i--)
            {
                if (t == null || t.name != names[i]) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>Each loaded scene's active objects as an indented tree, with the state of the controls.</summary>
        public static string Show()
        {
            var text = new StringBuilder();
            foreach (var scene in SceneManager.LoadedScenes())
            {
                var roots = scene.GetRootGameObjects().Where(g => g.activeSelf && !Hidden(g) && (g.hideFlags & HideFlags.HideInHierarchy) == 0).ToList();
                if (roots.Count == 0) continue;
                text.AppendLine("[scene " + scene.name + "]");
                foreach (var root in roots) Describe(root, 1, text);
            }
            return text.ToString().TrimEnd();
        }

        private static void Describe(GameObject go, int depth, StringBuilder text)
        {
            text.Append(new string(' ', depth * 2)).Append(go.name);
            foreach (var component in go.components)
            {
                switch (component)
                {
                    case Button button:
                        text.Append(button.IsInteractable() ? " [button]" : " [button, disabled]");
                        break;
                    case Text label when label.enabled:
                        text.Append(" \"").Append(label.text.Replace("\n", "\\n")).Append('"');
                        break;
                    case InputField field:
                        text.Append(" [input \"").Append(field.text).Append("\"]");
                        break;
                    case Toggle toggle:
                        text.Append(toggle.isOn ? " [toggle on]" : " [toggle off]");
                        break;
                    case Image image when image.sprite != null && image.enabled:
                        text.Append(" [image ").Append(image.sprite.name).Append(']');
                        break;
                    case Dropdown dropdown:
                        text.Append(" [dropdown ").Append(dropdown.value).Append(": ")
                            .Append(dropdown.options.Count > dropdown.value ? dropdown.options[dropdown.value].text : "").Append(']');
                        break;
                }
            }
            text.AppendLine();
            foreach (var child in go.transform.children.Where(c => c.gameObject.activeSelf && !Hidden(c.gameObject)))
                Describe(child.gameObject, depth + 1, text);
        }
    }
}
