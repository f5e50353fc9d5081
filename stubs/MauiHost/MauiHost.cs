// MauiHost stands for the desktop platform (Windows, WinUI) that this machine lacks, and does no more
// than that platform does: it presents itself as a desktop WinUI machine, runs a main thread with a
// dispatcher and timers, hands in the Essentials that have no implementation here (kept in memory or
// under a temporary folder), starts the app through MauiProgram.CreateMauiApp(), creates the window
// through the app, gives the window and the pages on screen handlers, creates the Shell page on screen
// as a renderer does, shows toolkit popups and alerts, and draws the screen as text after each typed
// command. Commands come from standard input, one a line (see Help below); they can be piped from a file.
// The platform's own pieces (main loop, handlers, Essentials) are in Platform.cs.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using CommunityToolkit.Maui.Views;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace MauiHost;

public static partial class Host
{
    public const string Help =
        "tab TITLE            select a tab or flyout item (a flyout menu item is clicked)\n" +
        "set NAME TEXT        type TEXT into entry NAME (no TEXT: empty it); set a date or time picker\n" +
        "pick NAME ITEM       pick ITEM (its text, or #N counting from 1) in picker NAME\n" +
        "check NAME [on|off]  tick or untick check box / switch / radio button NAME (no on|off: toggle);\n" +
        "                     a check box with no name is named by the label beside it\n" +
        "                     with set, pick and check, NAME #N.K is the K-th field of list row #N\n" +
        "click TARGET         click a button by name or text, a toolbar or menu item by text,\n" +
        "                     or the button of list row #N (click #N [BUTTON TEXT]) or of the row holding TARGET\n" +
        "select #N            tap list row #N (selects it)\n" +
        "back                 the navigation bar's back button (shown as [back] when a page was pushed)\n" +
        "answer TEXT          answer the open alert with one of its buttons\n" +
        "wait N               let N seconds pass (timers and background work run)\n" +
        "show                 draw the screen again\n" +
        "help                 this list\n" +
        "quit                 stop";

    static MainLoop loop;
    static TextWriter output;
    static Window window;
    static readonly List<(AlertArguments Args, TaskCompletionSource<bool> Answer)> alerts = new();
    static readonly List<Target> targets = new();
    static readonly List<Element> realized = new();
    /// <summary>List rows built by this drawing and the last one, kept while their item is shown, as
    /// a list keeps the row views on screen (with what was typed into them).</summary>
    static Dictionary<(Element List, object Item, bool Header), Element> rows = new(), lastRows = new();
    static readonly HashSet<Shell> watchedShells = new();

    /// <summary>A thing on screen a command can reach. Row is a list row's number, or minus it for a
    /// button inside that row.</summary>
    record Target(string Name, string Text, object Element, object Item = null, int Row = 0);

    /// <summary>
    /// Starts the app the way the platform does and then runs the commands read from input until
    /// quit or end of input, writing the screen after each one.
    /// </summary>
    public static void Run(Func<MauiApp> createMauiApp, TextReader input, TextWriter output_in)
    {
        output = output_in;
        lock (alerts) alerts.Clear();
        watchedShells.Clear();
        // A new start of the platform shows no popup that an earlier run in this process left open.
        foreach (Popup popup in Popup.OpenPopups.ToList())
            popup.CloseAsync();
        loop = new MainLoop();
        if (loop.Invoke(() => Start(createMauiApp)) != null)
        {
            loop.Stop();
            return;
        }
        Show();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            Write("> " + line);
            string verb = line.Split(' ')[0].ToLowerInvariant();
            string rest = line.Substring(verb.Length).Trim();
            if (verb == "quit")
                break;
            if (verb == "help")
            {
                Write(Help);
                continue;
            }
            if (verb == "wait")
            {
                if (double.TryParse(rest.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                else
                    Write("! wait takes a number of seconds");
            }
            else if (verb != "show")
                loop.Invoke(() => Execute(verb, rest));
            Show();
        }
        loop.Stop();
    }

    static void Write(string text)
    {
        lock (output)
        {
            output.WriteLine(text);
            output.Flush();
        }
    }

    static void Report(Exception e) => Write("! unhandled exception on the main thread: " + e);

    /// <summary>Lets queued work settle, then draws the screen on the main thread.</summary>
    static void Show()
    {
        Thread.Sleep(250);
        loop.Invoke(() => Write(Draw()));
    }

    #region Start
    static void Start(Func<MauiApp> createMauiApp)
    {
        HandIn(typeof(DeviceInfo), "SetCurrent", new DesktopDevice());
        HandIn(typeof(DeviceDisplay), "SetCurrent", new DesktopDisplay());
        HandIn(typeof(Preferences), "SetDefault", new MemoryPreferences());
        HandIn(typeof(VersionTracking), "SetDefault", new MemoryVersionTracking());
        HandIn(typeof(FileSystem), "SetCurrent", new TempFileSystem());
        HandIn(typeof(Share), "SetDefault", new PrintShare());
        DispatcherProvider.SetCurrent(loop);

        MauiApp mauiApp = createMauiApp();
        var services = new HostServices(mauiApp.Services);
        var appContext = new MauiContext(services);
        var app = (Application)services.GetRequiredService<IApplication>();
        SetHandler(app, new HostElementHandler(), appContext);
        window = (Window)((IApplication)app).CreateWindow(new ActivationState(appContext));
        SetHandler(window, new HostElementHandler(), new MauiContext(services));
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        window.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Window.Page))
                loop.Dispatch(Present);
        };
        Present();
    }

    /// <summary>Essentials keep their implementation in an internal static setter.</summary>
    static void HandIn(Type essential, string setter, object implementation) =>
        essential.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { implementation });

    static void SetHandler(Element element, IElementHandler handler, IMauiContext context)
    {
        if (element.Handler != null)
            return;
        ((ElementHandler)handler).SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>
    /// What a renderer does when the window's page or the Shell's current item changes: give the
    /// page on screen a handler, creating a Shell page from its template first.
    /// </summary>
    static void Present()
    {
        Page page = window.Page;
        if (page == null)
            return;
        var context = window.Handler.MauiContext;
        SetHandler(page, new HostViewHandler(), context);
        if (page is Shell shell)
        {
            if (watchedShells.Add(shell))
                shell.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName is nameof(Shell.CurrentItem) or nameof(Shell.CurrentState))
                        loop.Dispatch(Present);
                };
            // Shell itself sends the new page Appearing once it is created under the window.
            ShellContent content = shell.CurrentItem?.CurrentItem?.CurrentItem;
            if (content != null)
                SetHandler(((IShellContentController)content).GetOrCreateContent(), new HostViewHandler(), context);
            if (shell.CurrentPage != null)
                SetHandler(shell.CurrentPage, new HostViewHandler(), context);
        }
        foreach (Page modal in window.Navigation.ModalStack)
            SetHandler(modal, new HostViewHandler(), context);
    }

    static Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (alerts) alerts.Add((args, answer));
        return answer.Task;
    }
    #endregion

    #region Drawing
    /// <summary>Draws the window as text and notes every target a command can reach.</summary>
    static string Draw()
    {
        Present();
        targets.Clear();
        // Rows built for the last drawing let go of their list (it holds a listener for each).
        foreach (Element e in realized)
            e.Parent = null;
        realized.Clear();
        (lastRows, rows) = (rows, lastRows);
        var sb = new StringBuilder();
        sb.AppendLine($"== Window \"{((ITitledElement)window).Title}\" {window.Width:0}x{window.Height:0} at {window.X:0},{window.Y:0} ==");
        Page page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
        Page onScreen = page;
        if (page is Shell shell)
        {
            List<List<Element>> flyout = ((IShellController)shell).GenerateFlyoutGrouping();
            if (shell.FlyoutBehavior != FlyoutBehavior.Disabled && flyout.Any(g => g.Count > 0))
            {
                if (((IShellController)shell).FlyoutHeader is View header)
                    DrawViews(sb, header, "  header ", Names(shell));
                var entries = new List<string>();
                foreach (Element item in flyout.SelectMany(g => g))
                {
                    string title = item is MenuItem menu ? menu.Text : ((BaseShellItem)item).Title;
                    bool selected = item == shell.CurrentItem || item == shell.CurrentItem?.CurrentItem || item == shell.CurrentItem?.CurrentItem?.CurrentItem;
                    entries.Add(selected ? $"[{title}]" : title);
                    targets.Add(new Target(null, title, item));
                }
                sb.AppendLine("Flyout: " + string.Join(" | ", entries));
                if (((IShellController)shell).FlyoutFooter is View footer)
                    DrawViews(sb, footer, "  footer ", Names(shell));
            }
            if (shell.CurrentItem != null)
            {
                var sections = ((IShellItemController)shell.CurrentItem).GetItems();
                if (sections.Count > 1 || shell.CurrentItem is TabBar)
                    DrawTabs(sb, "Tabs:", sections.Cast<BaseShellItem>().ToList(), shell.CurrentItem.CurrentItem);
                if (shell.CurrentItem.CurrentItem != null)
                {
                    var contents = ((IShellSectionController)shell.CurrentItem.CurrentItem).GetItems();
                    if (contents.Count > 1)
                        DrawTabs(sb, "Top tabs:", contents.Cast<BaseShellItem>().ToList(), shell.CurrentItem.CurrentItem.CurrentItem);
                }
            }
            onScreen = shell.CurrentPage;
        }
        if (onScreen != null)
        {
            bool pushed = onScreen.Navigation.NavigationStack.Count > 1 || window.Navigation.ModalStack.Count > 0;
            sb.AppendLine($"Page \"{onScreen.Title}\" ({onScreen.GetType().Name})" + (pushed ? "  [back]" : ""));
            DrawViews(sb, onScreen, "  ", Names(onScreen));
            var toolbar = onScreen.ToolbarItems.ToList();
            if (toolbar.Count > 0)
            {
                sb.Append("Toolbar:");
                foreach (ToolbarItem t in toolbar)
                {
                    sb.Append($" ({t.Text})" + (t.IsEnabled ? "" : " disabled"));
                    targets.Add(new Target(null, t.Text, t));
                }
                sb.AppendLine();
            }
        }
        var popups = Popup.OpenPopups.ToList();
        if (popups.Count > 0)
            targets.Clear(); // an open popup covers the page: only the popup can be reached
        foreach (Popup popup in popups)
        {
            sb.AppendLine($"-- Popup {popup.GetType().Name} --");
            DrawViews(sb, popup, "  ", Names(popup));
        }
        lock (alerts)
            foreach (var (args, _) in alerts.Take(1))
                sb.AppendLine($"-- Alert \"{args.Title}\": {args.Message}  " + (args.Accept != null ? $"[{args.Accept}] " : "") + $"[{args.Cancel}] --");
        // Rows no longer shown let go of their list (it holds a listener for each).
        foreach (Element e in lastRows.Values)
            e.Parent = null;
        lastRows.Clear();
        return sb.ToString().TrimEnd('\n', '\r');
    }

    static void DrawTabs(StringBuilder sb, string caption, List<BaseShellItem> items, BaseShellItem current)
    {
        foreach (BaseShellItem item in items)
            targets.Add(new Target(null, item.Title, item));
        sb.AppendLine(caption + " " + string.Join(" | ", items.Select(i => i == current ? $"[{i.Title}]" : i.Title)));
    }

    /// <summary>The names a page or popup gives its views: its fields generated from x:Name.</summary>
    static Dictionary<object, string> Names(object owner)
    {
        var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        for (Type t = owner.GetType(); t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(owner) is Element e)
                    names.TryAdd(e, f.Name);
        return names;
    }

    static string NameOf(Element e, Dictionary<object, string> names) =>
        names.TryGetValue(e, out string name) ? name : e.StyleId;

    static void DrawViews(StringBuilder sb, Element parent, string indent, Dictionary<object, string> names)
    {
        // A view that holds no others stands for itself (a header that is one label, a chart).
        IEnumerable<Element> children = parent is View and not (Layout or ContentView or ScrollView or Border) ? new[] { parent } :
            ((IVisualTreeElement)parent).GetVisualChildren().OfType<Element>();
        foreach (Element child in children)
        {
            if (child is VisualElement ve && !ve.IsVisible)
                continue;
            string name = NameOf(child, names);
            string text = Describe(child);
            if (text != null && (name != null || text.Length > 0))
            {
                sb.AppendLine(indent + (name != null ? $"{Kind(child)} {name}: " : $"{Kind(child)}: ") + text);
                targets.Add(new Target(name ?? (child is CheckBox ? LabelBeside(child) : null), Text(child), child));
                if (child is CartesianChart chart)
                    foreach (var series in chart.Series ?? [])
                        sb.AppendLine(indent + $"  series {series.Name}: " + string.Join(" | ", (series.Values ?? Array.Empty<object>()).Cast<object>()
                            .Select(p => p is DateTimePoint dp ? $"{dp.DateTime:dd.MM.yyyy HH:mm} {dp.Value?.ToString(CultureInfo.InvariantCulture)}" : p.ToString())));
            }
            if (child is ListView || child is ItemsView)
            {
                DrawEdge(sb, child, true, indent + "  ", names);
                DrawRows(sb, child, indent + "  ");
                DrawEdge(sb, child, false, indent + "  ", names);
            }
            else if (child != parent && text == null)
                DrawViews(sb, child, indent, names);
            else if (text == null && name != null)
                sb.AppendLine(indent + $"{Kind(child)} {name}");
        }
    }

    static string Kind(Element e) => e switch
    {
        Label => "label",
        Entry => "entry",
        Editor => "editor",
        Picker => "picker",
        CheckBox => "checkbox",
        Switch => "switch",
        RadioButton => "radio",
        Button or ImageButton => "button",
        ProgressBar => "progress",
        ActivityIndicator => "activity",
        DatePicker => "date",
        TimePicker => "time",
        ListView or ItemsView => "list",
        Span => "span",
        _ => e.GetType().Name
    };

    static string Text(Element e) => e switch
    {
        Button b => b.Text,
        ImageButton ib => "image " + (ib.Source as FileImageSource)?.File,
        Label l => LabelText(l),
        RadioButton r => r.Content?.ToString(),
        _ => null
    };

    static string LabelText(Label l) => l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;

    /// <summary>The text of the label just after a view in its layout (a check box's caption).</summary>
    static string LabelBeside(Element e) =>
        e.Parent is IVisualTreeElement layout && layout.GetVisualChildren().SkipWhile(c => c != e).Skip(1).FirstOrDefault() is Label l ? LabelText(l) : null;

    /// <summary>One line for a view a user reads or works; null for a container.</summary>
    static string Describe(Element e)
    {
        string text = e switch
        {
            Label l => LabelText(l) ?? "",
            Entry or Editor => $"\"{((InputView)e).Text}\"" + (string.IsNullOrEmpty(((InputView)e).Text) && ((InputView)e).Placeholder != null ? $" ({((InputView)e).Placeholder})" : ""),
            Picker p => (!string.IsNullOrEmpty(p.Title) ? p.Title + ": " : "") + (p.Items.Count == 0 ? "(no items)" : string.Join(" |", p.Items.Select((s, i) => i == p.SelectedIndex ? $" [{s}]" : " " + s)).TrimStart()),
            CheckBox c => c.IsChecked ? "[x]" : "[ ]",
            Switch s => s.IsToggled ? "on" : "off",
            RadioButton r => (r.IsChecked ? "(*) " : "( ) ") + r.Content,
            Button b => $"({b.Text})",
            ImageButton ib => $"({Text(ib)})",
            ProgressBar pb => $"{pb.Progress * 100:0}%",
            ActivityIndicator a => a.IsRunning ? "running" : "stopped",
            DatePicker d => d.Date?.ToString(d.Format, CultureInfo.CurrentCulture),
            TimePicker t => t.Time is TimeSpan time ? DateTime.Today.Add(time).ToString(t.Format, CultureInfo.CurrentCulture) : "",
            ListView or ItemsView => $"{Rows(e).Count(r => r.Item != null)} rows",
            CartesianChart c => $"{c.Series?.Count() ?? 0} series",
            _ => null
        };
        if (text != null && e is VisualElement ve && !ve.IsEnabled)
            text += " disabled";
        // A colour the page gives a view (white, the window's own, and transparent are not shown).
        if (text != null && e is VisualElement { BackgroundColor: Color bg } && bg.Alpha > 0 && !bg.Equals(Colors.White))
            text += " background " + (typeof(Colors).GetFields().FirstOrDefault(f => bg.Equals(f.GetValue(null)))?.Name.ToLowerInvariant() ?? bg.ToArgbHex());
        return text;
    }

    /// <summary>The rows a list shows: (group header or null, item) in order.</summary>
    static IEnumerable<(object Group, object Item)> Rows(Element list)
    {
        IEnumerable source = list is ListView lv ? lv.ItemsSource : ((ItemsView)list).ItemsSource;
        bool grouped = list is ListView l ? l.IsGroupingEnabled : list is GroupableItemsView g && g.IsGrouped;
        if (source == null)
            yield break;
        foreach (object item in source)
        {
            if (grouped && item is IEnumerable group && item is not string)
            {
                yield return (item, null);
                foreach (object row in group)
                    yield return (item, row);
            }
            else
                yield return (null, item);
        }
    }

    /// <summary>A list's header or footer: a view, a template filled with the object, or the object's text.</summary>
    static void DrawEdge(StringBuilder sb, Element list, bool header, string indent, Dictionary<object, string> names)
    {
        object edge = list switch { ListView lv => header ? lv.Header : lv.Footer, StructuredItemsView sv => header ? sv.Header : sv.Footer, _ => null };
        DataTemplate template = list switch { ListView lv => header ? lv.HeaderTemplate : lv.FooterTemplate, StructuredItemsView sv => header ? sv.HeaderTemplate : sv.FooterTemplate, _ => null };
        if (edge is View view)
            DrawViews(sb, view, indent, names);
        else if (template != null)
        {
            var content = (Element)template.CreateContent();
            content.Parent = list;
            content.BindingContext = edge;
            realized.Add(content);
            DrawViews(sb, content is ViewCell cell ? cell.View : content, indent, names);
        }
        else if (edge != null)
            sb.AppendLine(indent + edge);
    }

    static void DrawRows(StringBuilder sb, Element list, string indent)
    {
        foreach (var (group, item) in Rows(list))
        {
            if (item == null)
            {
                Element header = Realize(list, group, header: true);
                sb.AppendLine(indent + "group: " + (header != null ? Inline(header, null, 0) : group.ToString()));
                continue;
            }
            int row = targets.Count(t => t.Row > 0) + 1;
            Element cell = Realize(list, item, header: false);
            string text = cell != null ? Inline(cell, item, row) : Plain(item);
            sb.AppendLine($"{indent}#{row} {text}");
            targets.Add(new Target(null, text, list, item, row));
        }
    }

    /// <summary>A row without a template: its text, or its public string properties when it has no text of its own.</summary>
    static string Plain(object item)
    {
        if (item.GetType().GetMethod(nameof(ToString), Type.EmptyTypes).DeclaringType != typeof(object))
            return item.ToString();
        return string.Join(" | ", item.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)
            .Select(p => (string)p.GetValue(item)).Where(v => !string.IsNullOrEmpty(v)));
    }

    /// <summary>Builds a row the way a list does: its template's content bound to the item.</summary>
    static Element Realize(Element list, object item, bool header)
    {
        DataTemplate template = list switch
        {
            ListView lv => header ? lv.GroupHeaderTemplate : lv.ItemTemplate,
            GroupableItemsView gv when header => gv.GroupHeaderTemplate,
            ItemsView iv => header ? null : iv.ItemTemplate,
            _ => null
        };
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, list);
        if (template == null)
            return null;
        var key = (list, item, header);
        if (!rows.ContainsKey(key) && lastRows.Remove(key, out Element kept))
            return rows[key] = kept;
        var content = (Element)template.CreateContent();
        content.Parent = list;
        content.BindingContext = item;
        if (!rows.TryAdd(key, content))
            realized.Add(content);
        return content;
    }

    /// <summary>A realized row on one line: its texts, fields and buttons. Its entries, pickers and
    /// check boxes are targets named #row.K, counted from 1 in the order shown.</summary>
    static string Inline(Element cell, object item, int row)
    {
        var parts = new List<string>();
        int field = 0;
        void Walk(Element e)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                return;
            switch (e)
            {
                case TextCell tc:
                    parts.Add(tc.Text);
                    if (!string.IsNullOrEmpty(tc.Detail))
                        parts.Add(tc.Detail);
                    return;
                case ViewCell vc:
                    Walk(vc.View);
                    return;
                case Button b:
                    parts.Add($"({b.Text})" + (b.IsEnabled ? "" : " disabled"));
                    if (row > 0)
                        targets.Add(new Target(null, b.Text, b, item, -row));
                    return;
                case Label or Entry or Editor or Picker or CheckBox or Switch or ProgressBar:
                    string d = Describe(e);
                    if (!string.IsNullOrEmpty(d))
                        parts.Add(d);
                    if (row > 0 && e is InputView or Picker or CheckBox)
                        targets.Add(new Target($"#{row}.{++field}", d, e));
                    return;
            }
            foreach (Element child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
                Walk(child);
        }
        Walk(cell);
        return string.Join(" | ", parts);
    }
    #endregion

    #region Commands
    static void Execute(string verb, string rest)
    {
        Draw(); // the targets as they are now
        lock (alerts)
        {
            if (alerts.Count > 0 && verb != "answer")
            {
                Write("! an alert is open: answer it first");
                return;
            }
        }
        string first = rest.Split(' ')[0];
        string second = rest.Substring(first.Length).Trim();
        switch (verb)
        {
            case "tab":
            case "flyout":
                Target tab = targets.FirstOrDefault(t => t.Element is BaseShellItem or MenuItem && Same(t.Text, rest));
                if (tab == null)
                    Write($"! no tab or flyout item \"{rest}\"");
                else
                    Click(tab.Element);
                break;
            case "set":
                Element field = Find(first);
                if (field is VisualElement { IsEnabled: false } || field is InputView { IsReadOnly: true })
                    Write($"! {first} is disabled");
                else if (field is InputView input)
                    input.Text = second;
                else if (field is DatePicker date && (DateTime.TryParseExact(second, date.Format, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime day)
                    || DateTime.TryParse(second, CultureInfo.CurrentCulture, DateTimeStyles.None, out day)))
                    date.Date = day;
                else if (field is TimePicker time && (DateTime.TryParseExact(second, time.Format, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime clock)
                    || DateTime.TryParse(second, CultureInfo.CurrentCulture, DateTimeStyles.None, out clock)))
                    time.Time = clock.TimeOfDay;
                else
                    Write($"! no entry, date or time \"{first}\" taking \"{second}\"");
                break;
            case "pick":
                if (Find(first) is Picker picker)
                {
                    int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(s => Same(s, second)));
                    if (index < 0 && second.StartsWith('#') && int.TryParse(second.Substring(1), out int n))
                        index = n - 1;
                    if (!picker.IsEnabled)
                        Write($"! {first} is disabled");
                    else if (index < 0 || index >= picker.Items.Count)
                        Write($"! {first} has no item \"{second}\"");
                    else
                        picker.SelectedIndex = index;
                }
                else
                    Write($"! no picker \"{first}\"");
                break;
            case "check":
                Element box = Find(first);
                bool? on = second == "on" ? true : second == "off" ? false : null;
                if (box is VisualElement { IsEnabled: false })
                    Write($"! {first} is disabled");
                else if (box is CheckBox cb)
                    cb.IsChecked = on ?? !cb.IsChecked;
                else if (box is Switch sw)
                    sw.IsToggled = on ?? !sw.IsToggled;
                else if (box is RadioButton rb)
                    rb.IsChecked = on ?? true;
                else
                    Write($"! no check box \"{first}\"");
                break;
            case "click":
                Target target = null;
                if (first.StartsWith('#') && int.TryParse(first.Substring(1), out int row))
                    target = targets.FirstOrDefault(t => t.Row == -row && (second == "" || Same(t.Text, second)));
                target ??= targets.FirstOrDefault(t => Same(t.Name, rest) && t.Row == 0)
                    ?? targets.FirstOrDefault(t => Same(t.Text, rest) && t.Row <= 0 && t.Element is Button or ImageButton or MenuItem or BaseShellItem)
                    ?? targets.Where(t => t.Row > 0 && t.Text.Contains(rest, StringComparison.OrdinalIgnoreCase))
                        .Select(r => targets.FirstOrDefault(t => t.Row == -r.Row)).FirstOrDefault(t => t != null);
                if (target == null)
                    Write($"! nothing to click named \"{rest}\"");
                else
                    Click(target.Element);
                break;
            case "select":
                Target line = first.StartsWith('#') && int.TryParse(first.Substring(1), out int r2) ? targets.FirstOrDefault(t => t.Row == r2)
                    : targets.FirstOrDefault(t => t.Row > 0 && t.Text.Contains(rest, StringComparison.OrdinalIgnoreCase));
                if (line == null)
                    Write($"! no list row \"{rest}\"");
                else
                    Tap((Element)line.Element, line.Item);
                break;
            case "back":
                if (!window.Page.SendBackButtonPressed() && window.Navigation.ModalStack.Count > 0)
                    window.Navigation.PopModalAsync();
                break;
            case "answer":
                lock (alerts)
                {
                    if (alerts.Count == 0)
                    {
                        Write("! no alert is open");
                        break;
                    }
                    var (args, answer) = alerts[0];
                    if (Same(args.Cancel, rest) || rest == "" && args.Accept == null)
                    {
                        alerts.RemoveAt(0);
                        answer.SetResult(false);
                    }
                    else if (args.Accept != null && Same(args.Accept, rest))
                    {
                        alerts.RemoveAt(0);
                        answer.SetResult(true);
                    }
                    else
                        Write($"! the alert has no button \"{rest}\"");
                }
                break;
            default:
                Write("! unknown command; the commands are:\n" + Help);
                break;
        }
    }

    static bool Same(string a, string b) => a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    static Element Find(string name) => (Element)targets.FirstOrDefault(t => Same(t.Name, name) && t.Row == 0)?.Element;

    static void Click(object element)
    {
        switch (element)
        {
            case VisualElement { IsEnabled: false }:
            case MenuItem { IsEnabled: false }:
                Write("! it is disabled");
                break;
            case IButton button:
                button.Pressed();
                button.Released();
                button.Clicked();
                break;
            case MenuItem menu:
                ((IMenuItemController)menu).Activate();
                break;
            case ShellSection section when section.Parent is ShellItem owner && owner == ((Shell)window.Page).CurrentItem:
                ((IShellItemController)owner).ProposeSection(section); // a tab of the item on screen
                break;
            case ShellContent content when content.Parent is ShellSection section && section == ((Shell)window.Page).CurrentItem?.CurrentItem:
                section.CurrentItem = content; // a top tab
                break;
            case BaseShellItem flyoutItem:
                ((IShellController)window.Page).OnFlyoutItemSelected(flyoutItem);
                break;
            default:
                Write("! it cannot be clicked");
                break;
        }
    }

    /// <summary>A tap on a list row, as the platform reports it to the list.</summary>
    static void Tap(Element list, object item)
    {
        if (list is ListView lv)
        {
            int groupIndex = -1, index = 0;
            foreach (var (group, row) in Rows(lv))
            {
                if (row == null)
                {
                    groupIndex++;
                    index = 0;
                }
                else if (row == item)
                    break;
                else
                    index++;
            }
            if (lv.IsGroupingEnabled)
                lv.NotifyRowTapped(groupIndex, index);
            else
                lv.NotifyRowTapped(index);
        }
        else if (list is SelectableItemsView sv)
            sv.SelectedItem = item;
    }
    #endregion
}
