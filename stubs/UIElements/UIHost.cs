// Stand-in only (no Unity counterpart): the user's side of the UI Toolkit stand-in, for the Player. It clicks,
// types and describes what the enabled UIDocuments show, documents drawn on top first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class UIHost
    {
        // Clicks the displayed, enabled button of that name.
        public static bool Click(string name)
        {
            var button = Find<Button>(name);
            button?.Click();
            return button != null;
        }

        // Types text into a text field, picks that choice of a dropdown, or moves a slider to that value.
        public static bool Set(string name, string text)
        {
            foreach (var e in TopFirst().SelectMany(Displayed).Where(e => e.name == name && e.enabledInHierarchy))
            {
                switch (e)
                {
                    case TextField field:
                        field.value = text;
                        return true;
                    case DropdownField dropdown when dropdown.choices.Contains(text):
                        dropdown.value = text;
                        return true;
                    case Slider slider when float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v):
                        slider.value = v;
                        return true;
                }
            }
            return false;
        }

        // Presses Shift+Enter in the text field of that name.
        public static bool KeyShiftEnter(string name)
        {
            var field = Find<TextField>(name);
            field?.SendEvent(new KeyDownEvent { keyCode = KeyCode.Return, shiftKey = true });
            return field != null;
        }

        // What the screen shows: each document with its displayed elements, one a line, indented by depth.
        public static string Describe()
        {
            var lines = new List<string>();
            foreach (var doc in TopFirst().Reverse().Where(d => Shown(d.rootVisualElement)))
            {
                var body = new List<string>();
                foreach (var child in doc.rootVisualElement.contentContainer.hierarchyChildren)
                {
                    Describe(child, 1, body);
                }
                if (body.Count > 0)
                {
                    lines.Add(doc.gameObject.name);
                    lines.AddRange(body);
                }
            }
            return string.Join("\n", lines);
        }

        private static void Describe(VisualElement e, int depth, List<string> lines)
        {
            if (!Shown(e))
            {
                return;
            }
            var line = new StringBuilder(new string(' ', depth * 2)).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name))
            {
                line.Append(' ').Append(e.name);
            }
            string shown = e switch
            {
                TextElement t => t.text,
                BaseField<string> f => f.value,
                Slider s => s.value.ToString(CultureInfo.InvariantCulture),
                ProgressBar p => p.title,
                _ => null,
            };
            if (!string.IsNullOrEmpty(shown))
            {
                line.Append(" \"").Append(shown.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ')).Append('"');
            }
            if (e is DropdownField dropdown)
            {
                line.Append(" choices=[").Append(string.Join(" | ", dropdown.choices)).Append(']');
            }
            var texture = e.style.backgroundImage.value.texture;
            if (texture != null)
            {
                // A texture loaded from a file has no name: a short hash of its pixels tells which it is.
                string id = string.IsNullOrEmpty(texture.name)
                    ? "#" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(texture.GetRawTextureData()), 0, 4)
                    : texture.name;
                line.Append($" bg={id} {texture.width}x{texture.height}");
            }
            AppendStyles(e.style, line);
            if (!e.enabledInHierarchy)
            {
                line.Append(" [disabled]");
            }
            lines.Add(line.ToString());
            foreach (var child in e.contentContainer.hierarchyChildren)
            {
                Describe(child, depth + 1, lines);
            }
        }

        // The inline styles the scripts set that change what a user sees: colour, font and button size, fading, the mic meter's shift.
        private static void AppendStyles(IStyle style, StringBuilder line)
        {
            var inv = CultureInfo.InvariantCulture;
            var c = style.color.value;
            if (c.a > 0) line.Append($" color=#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}");
            if (style.fontSize.keyword != StyleKeyword.Null) line.Append(" font=").Append(style.fontSize.value.value.ToString(inv));
            if (style.width.keyword != StyleKeyword.Null) line.Append(" width=").Append(style.width.value.value.ToString(inv));
            if (style.opacity.value > 0 && style.opacity.value < 1) line.Append(" opacity=").Append(style.opacity.value.ToString("F2", inv));
            if (style.translate.value.y.unit == LengthUnit.Percent) line.Append(" translate-y=").Append(style.translate.value.y.value.ToString("F0", inv)).Append('%');
        }

        private static bool Shown(VisualElement e) => e.style.display != DisplayStyle.None && e.visible;

        // Documents drawn on top first: higher sortingOrder, then the most recently enabled.
        private static IEnumerable<UIDocument> TopFirst()
        {
            return UIDocument.Enabled.Select((doc, i) => (doc, i))
                .OrderByDescending(p => p.doc.sortingOrder).ThenByDescending(p => p.i).Select(p => p.doc).ToList();
        }

        // A document's elements a user can see, in tree order (none under an element with display None or hidden).
        private static IEnumerable<VisualElement> Displayed(UIDocument doc)
        {
            var stack = new Stack<VisualElement>();
            stack.Push(doc.rootVisualElement);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (!Shown(e))
                {
                    continue;
                }
                yield return e;
                var children = e.contentContainer.hierarchyChildren;
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        }

        private static T Find<T>(string name) where T : VisualElement
        {
            return TopFirst().SelectMany(Displayed).OfType<T>().FirstOrDefault(e => e.name == name && e.enabledInHierarchy);
        }
    }
}
