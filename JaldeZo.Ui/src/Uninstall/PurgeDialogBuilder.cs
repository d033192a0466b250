using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Ui.Uninstall;

/// <summary>
/// One category of residuals: its localized title, the candidates in plan order and the
/// matching check boxes <b>in the same order</b>. Keeping item and box together is what
/// makes <see cref="PurgeDialogView.GetSelection"/> a plain index lookup instead of a
/// fragile reverse mapping through tags or header text.
/// </summary>
internal sealed record PurgeDialogGroup(
  string Title, IReadOnlyList<string> Items, IReadOnlyList<CheckBox> Boxes);

/// <summary>
/// Live handle over a built dialog. Inspection only — the service layer stays untouched,
/// so the owning shell drives the close exactly like the forensic dialog.
/// </summary>
public sealed class PurgeDialogView {
  private readonly IReadOnlyList<PurgeDialogGroup> _groups;

  internal PurgeDialogView(
    Window window, Button confirm, Button cancel, IReadOnlyList<PurgeDialogGroup> groups) {
    Window = window;
    Confirm = confirm;
    Cancel = cancel;
    _groups = groups;
  }

  /// <summary>Handed to <c>Window.ShowDialog</c> by the owning shell.</summary>
  public Window Window { get; }

  public Button Confirm { get; }

  public Button Cancel { get; }

  /// <summary>
  /// Flattened in group order and then item order, matching the order the boxes appear on screen; a
  /// new list is built on each read.
  /// </summary>
  public IReadOnlyList<CheckBox> CheckBoxes =>
    _groups.SelectMany(g => g.Boxes).ToList();

  /// <summary>
  /// The user's decision: exactly the checked entries of each category, carried across
  /// untouched.
  /// </summary>
  public ResidualSelection GetSelection() => new() {
    Files = Picked("Archivos"),
    Directories = Picked("Carpetas"),
    RegistryKeys = Picked("Claves de registro"),
    ScheduledTasks = Picked("Tareas programadas"),
    Services = Picked("Servicios")
  };

  /// <summary>
  /// A category that had no items has no group, so it comes back as an empty list rather than null.
  /// </summary>
  private IReadOnlyList<string> Picked(string title) {
    var group = _groups.FirstOrDefault(g => g.Title == title);
    if (group == null) {
      return Array.Empty<string>();
    }

    var items = group.Items;
    var boxes = group.Boxes;
    // Relies on Items and Boxes having the same length and order; AddGroup builds them
    // one-for-one.
    return items.Where((_, i) => boxes[i].IsChecked == true).ToList();
  }
}

/// <summary>
/// Builds the framework-only confirmation window for residual purge. Themed colors
/// come from <c>Theme/Brushes.xaml</c> first so this window matches the rest of the shell.
///
/// Selection contract: Confirm is enabled exactly when at least one check box is checked, and
/// whatever the user leaves checked is — and only is — what the window hands back.
/// </summary>
public static class PurgeDialogBuilder {
  /// <summary>
  /// These titles double as lookup keys in PurgeDialogView.GetSelection, which repeats the
  /// literals, so a rename must change both places.
  /// </summary>
  internal const string FilesTitle = "Archivos";
  internal const string DirectoriesTitle = "Carpetas";
  internal const string RegistryTitle = "Claves de registro";
  internal const string TasksTitle = "Tareas programadas";
  internal const string ServicesTitle = "Servicios";

  // Recognized by shape only: "Steam App <digits>" under an Uninstall key is the native
  // app's own uninstaller entry. Removing it is harmless for the app and the Steam client,
  // so it is only de-preselected as a courtesy — the user can still opt it in.
  private static readonly Regex SteamAppEntry = new(
    @"\\Uninstall\\Steam App \d+$",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>
  /// Groups are added in a fixed order (files, folders, registry, tasks, services) that sets both
  /// the on-screen order and the CheckBoxes order.
  /// </summary>
  public static PurgeDialogView Build(PurgePlan plan, string quarantineRoot) {
    var theme = new PurgeDialogTheme();
    var groups = new List<PurgeDialogGroup>();

    var lists = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
    AddGroup(theme, lists, groups, FilesTitle, plan.Files);
    AddGroup(theme, lists, groups, DirectoriesTitle, plan.Directories);
    AddGroup(theme, lists, groups, RegistryTitle, plan.RegistryKeys);
    AddGroup(theme, lists, groups, TasksTitle, plan.ScheduledTasks);
    AddGroup(theme, lists, groups, ServicesTitle, plan.Services);

    var confirm = theme.Button("Desinstalar y enviar a cuarentena", primary: true);
    var cancel = theme.Button("Cancelar", primary: false);
    // IsCancel makes Escape trigger this button, so the keyboard close follows the same path as a
    // click.
    cancel.IsCancel = true;
    // Wired after every group exists, so the initial sync sees all boxes; with no residuals at
    // all, Confirm starts disabled.
    WireSelectionState(confirm, groups.SelectMany(g => g.Boxes).ToList());

    UIElement header = BuildHeader(theme, plan, quarantineRoot);
    UIElement footer = BuildFooter(theme, confirm, cancel, groups);
    var scroll = new ScrollViewer {
      Content = lists,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
      Margin = new Thickness(16, 4, 8, 4)
    };
    DockPanel.SetDock(header, Dock.Top);
    DockPanel.SetDock(footer, Dock.Bottom);
    // DockPanel docks children in insertion order, so header and footer must be added before the
    // scroll viewer that fills the rest.
    var root = new DockPanel { LastChildFill = true, Background = theme.WindowBackground };
    root.Children.Add(header);
    root.Children.Add(footer);
    root.Children.Add(scroll); // last child fills the remaining space

    var window = new Window {
      Title = "Confirmar eliminación de residuos",
      Width = 760,
      Height = 560,
      MinWidth = 520,
      MinHeight = 360,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      Background = theme.WindowBackground,
      Foreground = theme.Text,
      Content = root
    };

    return new PurgeDialogView(window, confirm, cancel, groups);
  }

  private static UIElement BuildHeader(
    PurgeDialogTheme theme, PurgePlan plan, string quarantineRoot) {
    var panel = new StackPanel { Margin = new Thickness(16, 16, 16, 6) };
    panel.Children.Add(Spaced(theme.TextBlock(
      $"Residuos detectados de '{plan.AppName}'", 16, bold: true)));
    panel.Children.Add(Spaced(theme.TextBlock(
      $"Los elementos marcados se enviarán a CUARENTENA en {quarantineRoot} y podrás" +
      " restaurarlos después. Desmarca lo que NO quieras tocar.", 12, bold: false, theme.Muted)));
    // Shown only for a partial scan, telling the user that unverified entries will not be removed.
    if (!plan.IsScanComplete) {
      panel.Children.Add(Spaced(theme.TextBlock(
        "Aviso: el escaneo fue incompleto; lo no verificado no se eliminará.",
        12, bold: false, theme.Warning)));
    }

    return panel;
  }

  private static UIElement BuildFooter(
    PurgeDialogTheme theme, Button confirm, Button cancel,
    IReadOnlyList<PurgeDialogGroup> groups) {
    var all = groups.SelectMany(g => g.Boxes).ToList();
    var markAll = theme.Button("Marcar todo", primary: false);
    var clearAll = theme.Button("Desmarcar todo", primary: false);
    // Setting IsChecked raises Checked/Unchecked per box, so Confirm's enabled state follows these
    // bulk actions too.
    markAll.Click += (_, _) => all.ForEach(c => c.IsChecked = true);
    clearAll.Click += (_, _) => all.ForEach(c => c.IsChecked = false);
    markAll.Margin = new Thickness(0, 0, 8, 0);
    confirm.Margin = new Thickness(0, 0, 8, 0);

    var left = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
    left.Children.Add(markAll);
    left.Children.Add(clearAll);
    var right = new StackPanel {
      Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right
    };
    right.Children.Add(confirm);
    right.Children.Add(cancel);

    // The star column pushes the left buttons to the edge and the auto column keeps Confirm and
    // Cancel at their natural width on the right.
    var footer = new Grid { Margin = new Thickness(16, 8, 16, 16) };
    footer.ColumnDefinitions.Add(
      new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    footer.ColumnDefinitions.Add(
      new ColumnDefinition { Width = GridLength.Auto });
    footer.Children.Add(left);
    Grid.SetColumn(right, 1);
    footer.Children.Add(right);
    return footer;
  }

  /// <summary>
  /// Keeps Confirm honest: enabled while anything is checked, disabled when nothing is.
  /// </summary>
  private static void WireSelectionState(Button confirm, IReadOnlyList<CheckBox> boxes) {
    // IsChecked is a nullable bool; only an explicit true counts, so an indeterminate box does not
    // enable Confirm.
    void SyncConfirm() => confirm.IsEnabled = boxes.Any(b => b.IsChecked == true);
    foreach (var box in boxes) {
      box.Checked += (_, _) => SyncConfirm();
      box.Unchecked += (_, _) => SyncConfirm();
    }

    // Initial sync, because preselection happens before the handlers are attached and raises no
    // events here.
    SyncConfirm();
  }

  private static void AddGroup(
    PurgeDialogTheme theme, StackPanel host, List<PurgeDialogGroup> groups,
    string title, IReadOnlyList<string> items) {
    // Skipping empty categories is why PurgeDialogView must tolerate a missing group.
    if (items.Count == 0) {
      return; // an empty category contributes nothing, not even a title
    }

    var inner = new StackPanel();
    inner.Children.Add(Spaced(theme.TextBlock($"{title} ({items.Count})", 14, bold: true)));
    var boxes = new List<CheckBox>();
    foreach (string item in items) {
      // Only registry entries are tested against the Steam pattern; a file path of the same shape
      // stays preselected.
      bool steamEntry = title == RegistryTitle && SteamAppEntry.IsMatch(item);
      var box = new CheckBox {
        IsChecked = !steamEntry,
        Content = theme.TextBlock(item, 12.5, bold: false),
        Margin = new Thickness(0, 3, 0, 1),
        Foreground = theme.Text
      };
      boxes.Add(box);
      inner.Children.Add(box);
      AddHint(theme, inner, title, item, steamEntry);
    }

    host.Children.Add(new Border {
      Background = theme.CardBackground,
      BorderBrush = theme.CardBorder,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(8),
      Padding = new Thickness(12),
      Margin = new Thickness(0, 0, 0, 10),
      Child = inner
    });
    groups.Add(new PurgeDialogGroup(title, items, boxes));
  }

  private static void AddHint(
    PurgeDialogTheme theme, StackPanel inner, string title, string item, bool steamEntry) {
    // The hint appears only under registry entries whose path contains "\Uninstall\", matched
    // case-insensitively.
    if (title != RegistryTitle || item.IndexOf(@"\Uninstall\", StringComparison.OrdinalIgnoreCase) < 0) {
      return;
    }

    string text = steamEntry
      ? "Es la entrada de desinstalación de la propia aplicación; Steam la elimina al " +
        "desinstalar, no hace falta tocarla."
      : "Es la entrada de desinstalación de la propia aplicación; el desinstalador oficial " +
        "debería eliminarla.";
    var hint = theme.TextBlock(text, 11.5, bold: false, theme.Muted);
    // The 26-pixel left margin lines the hint up under the check box label rather than under the
    // box itself.
    hint.Margin = new Thickness(26, 0, 0, 4);
    inner.Children.Add(hint);
  }

  private static TextBlock Spaced(TextBlock block) {
    block.Margin = new Thickness(0, 0, 0, 6);
    return block;
  }
}

/// <summary>
/// Resource-backed palette for the purge dialog. Colors land through the same classification
/// contract as the shell's <c>ThemeManager</c> before falling back to the system dialog
/// palette; the two buttons reuse the house control template (6px corners, no shine overlay,
/// single 0.88 hover opacity).
/// </summary>
internal sealed class PurgeDialogTheme {
  private const string ThemeUri = "/JaldeZo.Ui;component/Theme/Brushes.xaml";

  // Mirrors HistoryDialogBuilder's composition dialog: flat fill, conservative border,
  // single hover cue, house radius (6), no shine layer.
  private const string ButtonTemplate =
    "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" "
    + "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">"
    + "<Border x:Name=\"bd\" Background=\"{TemplateBinding Background}\" "
    + "BorderBrush=\"{TemplateBinding BorderBrush}\" "
    + "BorderThickness=\"{TemplateBinding BorderThickness}\" "
    + "CornerRadius=\"6\" Padding=\"{TemplateBinding Padding}\">"
    + "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" />"
    + "</Border>"
    + "<ControlTemplate.Triggers>"
    + "<Trigger Property=\"IsMouseOver\" Value=\"True\">"
    + "<Setter TargetName=\"bd\" Property=\"Opacity\" Value=\"0.88\" />"
    + "</Trigger>"
    + "</ControlTemplate.Triggers>"
    + "</ControlTemplate>";

  public PurgeDialogTheme() {
    // Null when the dictionary fails to load; every brush then falls back through Solid.
    var theme = LoadTheme();
    WindowBackground = Solid(theme, "Bg.Canvas");
    CardBackground = Solid(theme, "Bg.Surface");
    CardBorder = Solid(theme, "Border.Subtle");
    Text = Solid(theme, "Text.Primary");
    Muted = Solid(theme, "Text.Secondary");
    Warning = Solid(theme, "Status.Caution");
    Accent = Solid(theme, "Accent.Primary");
    OnAccent = Solid(theme, "Text.OnAccent");
    // Used for secondary buttons and for any disabled button, including a disabled primary.
    SecondaryBackground = Solid(theme, "Bg.SurfaceRaised");
  }

  public Brush WindowBackground { get; }

  public Brush CardBackground { get; }

  public Brush CardBorder { get; }

  public Brush Text { get; }

  public Brush Muted { get; }

  public Brush Warning { get; }

  public Brush Accent { get; }

  public Brush OnAccent { get; }

  public Brush SecondaryBackground { get; }

  public TextBlock TextBlock(
    string text, double size, bool bold, Brush? brush = null) =>
    new() {
      Text = text,
      FontSize = size,
      FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
      TextWrapping = TextWrapping.Wrap,
      Foreground = brush ?? Text
    };

  public Button Button(string caption, bool primary) {
    var label = TextBlock(caption, 13, bold: true);
    var button = new Button {
      Content = label,
      Padding = new Thickness(16, 7, 16, 7),
      BorderThickness = new Thickness(1),
      Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(ButtonTemplate)
    };
    // Restyles on every enable change, which is how Confirm's look follows the selection state.
    button.IsEnabledChanged += (_, _) => ApplyState();
    ApplyState();
    return button;

    void ApplyState() {
      bool enabled = button.IsEnabled;
      // A disabled primary button takes the secondary colours, so it looks inert rather than
      // highlighted.
      button.Background = enabled && primary ? Accent : SecondaryBackground;
      button.BorderBrush = enabled && primary ? Accent : CardBorder;
      label.Foreground = enabled
        ? (primary ? OnAccent : Text)
        : Muted;
      button.Cursor = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
    }
  }

  private static ResourceDictionary? LoadTheme() {
    try {
      // Load failures are caught and reported as a warning, so a broken resource file falls back
      // to the substitute palette instead of aborting the dialog.
      return new ResourceDictionary { Source = new Uri(ThemeUri, UriKind.Relative) };
    } catch (Exception ex) when (
      ex is IOException or System.Windows.Markup.XamlParseException or UriFormatException
        or InvalidOperationException or NotSupportedException) {
      System.Diagnostics.Trace.TraceWarning(
        $"PurgeDialogTheme: no se pudo cargar Brushes.xaml, se usa la paleta de respaldo: {ex.Message}");
      return null;
    }
  }

  private static Brush Solid(ResourceDictionary? theme, string key) {
    // A missing key, a non-solid brush or a null dictionary all fall back to the system gray-text
    // colour.
    var color = theme?.Contains(key) == true && theme[key] is SolidColorBrush brush
      ? brush.Color
      : SystemColors.GrayTextColor;
    var frozen = new SolidColorBrush(color);
    // Frozen brushes are read-only, and a Freezable must be frozen before it can be used from
    // another thread.
    frozen.Freeze();
    return frozen;
  }
}
