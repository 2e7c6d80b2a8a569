// Stand-in for the phone's screen: the app's pages, popups and alerts as lines of text, and the views a finger can reach.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.TreeView.Engine;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Chart = Syncfusion.SfChart.XForms.SfChart;

namespace loadpad.Launcher
{
    // Built on the main thread each time the screen is shown or touched.
    internal sealed class Screen
    {
        private static readonly Dictionary<Type, FieldInfo[]> namedFields = new Dictionary<Type, FieldInfo[]>();
        private readonly Dictionary<object, string> names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        private readonly StringBuilder text = new StringBuilder();
        private int layer;

        public Screen()
        {
            var app = Application.Current;
            if (app?.MainPage == null)
            {
                Line(0, "no page");
                return;
            }
            var modals = app.MainPage.Navigation.ModalStack;
            ShowPage(modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage);
            foreach (var popup in PopupNavigation.Instance.PopupStack)
            {
                layer++;
                Line(0, "popup " + popup.GetType().Name);
                Names(popup);
                Children(popup, 1);
            }
            foreach (var popup in SfPopupLayout.OpenPopups)
            {
                layer++;
                Line(0, "popup " + (names.TryGetValue(popup, out var name) ? name : popup.GetType().Name));
                Visit(popup.PopupView.Content, 1);
            }
            foreach (var alert in Alerts.Open)
            {
                AlertOpen = true;
                if (alert is AlertArguments a)
                {
                    Line(0, $"alert {Quote(a.Title)} {Quote(a.Message)}");
                    Buttons(a.Accept, a.Cancel);
                }
                else if (alert is ActionSheetArguments s)
                {
                    Line(0, $"sheet {Quote(s.Title)}");
                    Buttons(new[] { s.Destruction }.Concat(s.Buttons ?? new string[0]).Append(s.Cancel).ToArray());
                }
            }
        }

        public List<Target> Targets { get; } = new List<Target>();

        public bool AlertOpen { get; }

        public int TopLayer => layer;

        public override string ToString() => text.ToString();

        // KEY is a name, text or kind (Entry, Label...) as shown, or the start of one; KEY#N is the Nth view shown with it.
        public Target Find(string key)
        {
            int n = 1, hash = key.LastIndexOf('#');
            if (!Targets.Any(t => t.Matches(key, false)) && hash > 0 && int.TryParse(key.Substring(hash + 1), out n))
            {
                key = key.Substring(0, hash);
            }
            var found = Targets.Where(t => t.Matches(key, false)).ToList();
            if (found.Count == 0)
            {
                found = Targets.Where(t => t.Matches(key, true)).ToList();
            }
            return n > 0 && n <= found.Count ? found[n - 1] : null;
        }

        private void ShowPage(Page page)
        {
            while (page is NavigationPage nav && nav.CurrentPage != null)
            {
                page = nav.CurrentPage;
            }
            Names(page);
            Line(0, $"page {Quote(page.Title)} ({page.GetType().Name})");
            var toolbar = page.ToolbarItems.ToList();
            if (page is TabbedPage tabs)
            {
                foreach (var tab in tabs.Children)
                {
                    Add(1, tab, "Tab", tab.Title, tab == tabs.CurrentPage ? "selected" : null);
                }
                page = tabs.CurrentPage;
                Names(page);
                toolbar.AddRange(page.ToolbarItems);
            }
            foreach (var item in toolbar)
            {
                Add(1, item, "ToolbarItem", item.Text, item.IsEnabled ? null : "(disabled)");
            }
            Children(page, 1);
        }

        private void Buttons(params string[] buttons)
        {
            foreach (var b in buttons.Where(b => b != null))
            {
                Line(1, "Button " + Quote(b));
            }
        }

        private void Children(Element element, int depth)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Visit(child, depth);
            }
        }

        private void Visit(Element e, int depth)
        {
            if (e == null || e is VisualElement v && !v.IsVisible)
            {
                return;
            }
            Names(e);
            string label = null, value = null;
            bool leaf = true;
            switch (e)
            {
                case Button b:
                    label = b.Text;
                    break;
                case Label l:
                    label = l.Text ?? l.FormattedText?.ToString();
                    break;
                case Entry en:
                    label = en.Placeholder;
                    value = Quote(en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text);
                    break;
                case Editor ed:
                    value = Quote(ed.Text);
                    break;
                case Switch sw:
                    value = sw.IsToggled ? "on" : "off";
                    break;
                case CheckBox cb:
                    value = cb.IsChecked ? "checked" : "unchecked";
                    break;
                case Picker p:
                    label = p.Title;
                    value = $"{p.SelectedIndex} {Quote(p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : null)} [{string.Join(" | ", p.Items)}]";
                    break;
                case Image img:
                    label = (img.Source as FileImageSource)?.File;
                    break;
                case ProgressBar pb:
                    value = pb.Progress.ToString("0.##");
                    break;
                case BoxView box when names.ContainsKey(box) || box.AutomationId != null:
                    value = box.BackgroundColor.ToHex();
                    break;
                case SfBusyIndicator busy:
                    value = busy.IsBusy ? "busy" : "idle";
                    break;
                case Chart chart:
                    value = string.Join(" ", chart.Series.Select(s => $"{Quote(s.Label)}:{(s.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0}"
                        + (s.IsVisible ? s.Opacity < 0.3 ? "(dim)" : "" : "(hidden)")))
                        + (chart.PrimaryAxis == null ? "" : $" zoom {chart.PrimaryAxis.ZoomFactor:0.####} at {chart.PrimaryAxis.ZoomPosition:0.####}");
                    break;
                case SfTreeView tree:
                    Add(depth, tree, "TreeView", null, null);
                    Nodes(tree, tree.Nodes, depth + 1);
                    return;
                case ListView list:
                    Add(depth, list, "ListView", null, null);
                    Rows(list, depth + 1);
                    return;
                default:
                    leaf = false;
                    break;
            }
            if (leaf && (label?.Length > 0 || value != null || names.ContainsKey(e) || e.AutomationId != null))
            {
                Add(depth, e, e.GetType().Name, label, value);
            }
            else if (!leaf)
            {
                if (names.ContainsKey(e))
                {
                    Add(depth++, e, e.GetType().Name, null, null);
                }
                Children(e, depth);
            }
        }

        private void Rows(ListView list, int depth)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            // Every row of the list is shown and can be touched, not only the rows scrolled into
            // view as on a phone.
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var view = (cell as ViewCell)?.View;
                Add(depth, new Row(list, i, cell), "Row", view == null ? (cell as TextCell)?.Text : Texts(view), null);
                Visit(view, depth + 1);
            }
        }

        private void Nodes(SfTreeView tree, IEnumerable<TreeViewNode> nodes, int depth)
        {
            foreach (var node in nodes)
            {
                // Each node's text comes from a fresh copy of the item template bound to its
                // content, not from the view that the tree really shows, so changes made to the
                // shown views do not appear here.
                var template = tree.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(node.Content, tree) : tree.ItemTemplate;
                var content = template?.CreateContent();
                var view = (content as ViewCell)?.View ?? content as View;
                if (view != null)
                {
                    view.BindingContext = node.Content;
                }
                string state = node.ChildNodes.Count == 0 ? null : node.IsExpanded ? "(open)" : "(closed)";
                Add(depth, new Node(tree, node), "Node", view == null ? node.Content?.ToString() : Texts(view), state);
                // Every expanded node's children are listed, however deep, not only those scrolled
                // into view.
                if (node.IsExpanded)
                {
                    Nodes(tree, node.ChildNodes, depth + 1);
                }
            }
        }

        // The visible label texts of a row, joined.
        private static string Texts(Element e)
        {
            if (e is VisualElement v && !v.IsVisible)
            {
                return null;
            }
            if (e is Label l)
            {
                return l.Text ?? l.FormattedText?.ToString();
            }
            var parts = ((IElementController)e).LogicalChildren.Select(Texts).Where(t => !string.IsNullOrWhiteSpace(t));
            return string.Join(" | ", parts.Select(t => t.Trim()));
        }

        // The views that XamlG made fields for (x:Name), by owner.
        private void Names(object owner)
        {
            var type = owner.GetType();
            if (!namedFields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => f.GetCustomAttribute<GeneratedCodeAttribute>()?.Tool == "Xamarin.Forms.Build.Tasks.XamlG"));
                }
                fields = namedFields[type] = list.ToArray();
            }
            foreach (var f in fields)
            {
                if (f.GetValue(owner) is object v)
                {
                    names.TryAdd(v, f.Name);
                }
            }
        }

        private void Add(int depth, object item, string kind, string label, string value)
        {
            var element = item is Row r ? r.Cell : item is Node ? null : item;
            // A view with nothing else to show is shown by its AutomationId.
            string name = element != null && names.TryGetValue(element, out var n) ? n : label?.Length > 0 || value != null ? null : (element as Element)?.AutomationId;
            var target = new Target(item, layer, name, label, kind);
            string shown = name ?? label;
            int same = shown == null ? 0 : Targets.Count(t => t.Matches(shown, false));
            Targets.Add(target);
            var line = new StringBuilder(kind);
            if (name != null)
            {
                line.Append(' ').Append(name);
            }
            if (label != null)
            {
                line.Append(' ').Append(Quote(label));
            }
            if (same > 0)
            {
                line.Append('#').Append(same + 1);
            }
            if (value != null)
            {
                line.Append(' ').Append(value);
            }
            if (element is VisualElement v && !v.IsEnabled)
            {
                line.Append(" (disabled)");
            }
            Line(depth, line.ToString());
        }

        private void Line(int depth, string line) => text.Append(' ', depth * 2).Append(line).Append('\n');

        private static string Quote(string s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";
    }

    internal sealed record Row(ListView List, int Index, Cell Cell);

    internal sealed record Node(SfTreeView Tree, TreeViewNode Item);

    internal sealed class Target
    {
        private readonly string[] keys;

        public Target(object item, int layer, string name, string label, string kind)
        {
            Item = item;
            Layer = layer;
            keys = new[] { name, label, (item as Element)?.AutomationId, kind };
        }

        public object Item { get; }

        public int Layer { get; }

        public bool Matches(string key, bool start) => keys.Any(k => k != null
            && (start ? k.Trim().StartsWith(key.Trim(), StringComparison.OrdinalIgnoreCase) : string.Equals(k.Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase)));
    }
}
