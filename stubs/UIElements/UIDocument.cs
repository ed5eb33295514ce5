// Stand-in for Unity's UI Toolkit documents (UnityEngine.UIElements: UIDocument, VisualTreeAsset), written for
// this project. A VisualTreeAsset is read from a UXML file (stand-in only: VisualTreeAsset.FromFile); a UIDocument
// builds its rootVisualElement from it when enabled, as Unity does, and puts it on the runtime panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : Object
    {
        private XElement _uxml;

        public static VisualTreeAsset FromFile(string uxmlPath)
        {
            return new VisualTreeAsset
            {
                _uxml = XDocument.Load(uxmlPath).Root,
                name = Path.GetFileNameWithoutExtension(uxmlPath),
            };
        }

        internal void CloneTree(VisualElement target)
        {
            foreach (var child in _uxml.Elements())
            {
                // Style elements are skipped, so no USS file that Unity would load from them
                // applies here. Class names still reach the elements' class lists.
                if (child.Name.LocalName != "Style")
                {
                    target.Add(Create(child));
                }
            }
        }

        private static VisualElement Create(XElement x)
        {
            VisualElement e = x.Name.LocalName switch
            {
                "VisualElement" => new VisualElement(),
                "Label" => new Label(),
                "Button" => new Button(),
                "TextField" => new TextField(),
                "DropdownField" => new DropdownField(),
                "Slider" => new Slider(),
                "ScrollView" => new ScrollView(),
                "ProgressBar" => new ProgressBar(),
                _ => throw new NotSupportedException("UXML element " + x.Name.LocalName),
            };
            e.name = (string)x.Attribute("name");
            foreach (var c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                e.AddToClassList(c);
            }
            string text = (string)x.Attribute("text"), value = (string)x.Attribute("value");
            switch (e)
            {
                case TextElement t:
                    t.text = text;
                    break;
                case TextField f:
                    f.label = (string)x.Attribute("label");
                    f.SetValueWithoutNotify(value ?? "");
                    break;
                case DropdownField d:
                    d.label = (string)x.Attribute("label");
                    d.choices.AddRange(((string)x.Attribute("choices") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
                    d.SetValueWithoutNotify(x.Attribute("index") is XAttribute i ? d.choices[int.Parse(i.Value)] : value);
                    break;
                case Slider s:
                    s.label = (string)x.Attribute("label");
                    s.lowValue = Float(x, "low-value", 0f);
                    s.highValue = Float(x, "high-value", 10f);
                    s.SetValueWithoutNotify(Float(x, "value", s.lowValue));
                    break;
                case ProgressBar p:
                    p.title = (string)x.Attribute("title");
                    p.value = Float(x, "value", 0f);
                    break;
            }
            foreach (var child in x.Elements())
            {
                e.Add(Create(child));
            }
            return e;
        }

        private static float Float(XElement x, string attribute, float otherwise)
        {
            var a = x.Attribute(attribute);
            return a == null ? otherwise : float.Parse(a.Value, CultureInfo.InvariantCulture);
        }
    }

    public class UIDocument : MonoBehaviour
    {
        // The enabled documents in the order they were enabled (UIHost draws the later ones on top).
        internal static readonly List<UIDocument> Enabled = new List<UIDocument>();

        public VisualTreeAsset visualTreeAsset;
        public float sortingOrder;

        [NonSerialized] private VisualElement _root;
        [NonSerialized] private bool _attached;

        // Another component's Awake/OnEnable may ask before this one's OnEnable has run.
        public VisualElement rootVisualElement
        {
            // Unity leaves the root null until the document is enabled. Here the first read builds
            // and attaches the root, even on a disabled component, which then also joins Enabled.
            get
            {
                if (_root == null)
                {
                    Attach();
                }
                return _root;
            }
        }

        private void OnEnable()
        {
            if (!_attached)
            {
                Attach();
            }
        }

        private void OnDisable()
        {
            _root?.RemoveFromHierarchy();
            Enabled.Remove(this);
            _attached = false;
        }

        private void Attach()
        {
            _root = new VisualElement { name = gameObject.name + "-container" };
            visualTreeAsset?.CloneTree(_root);
            // Every root goes onto the one RuntimePanel, since this stub has no panelSettings
            // field as Unity's UIDocument does.
            RuntimePanel.Instance.visualTree.Add(_root);
            Enabled.Add(this);
            _attached = true;
        }
    }
}
