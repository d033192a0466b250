/*
 * Shows a notification-area icon whose context menu and double click call the delegates supplied
 * in TrayMenuActions, and whose ShowBalloon shows informational balloon tips. The icon image comes
 * from a fallback chain that ends in a system icon. Every menu click and double click goes through
 * Run, which logs exceptions instead of letting them out of the WinForms event. Dispose hides and
 * releases the icon and its menu once, and later balloon requests are ignored.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using JaldeZo.Ui.Logging;
using Application = System.Windows.Application;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// Icono de notificaciones y su menú emergente (clic derecho): atajos a los perfiles y al motor
/// sin abrir la ventana, abrir la ventana principal y salir. El doble clic abre la ventana
/// principal.
/// </summary>
public sealed class TrayIconHost : IDisposable
{
    private const string Title = "JaldeZo — By Selleria";

    private readonly IAppLogger _logger;
    private readonly NotifyIcon _icon;
    private bool _disposed;

    public TrayIconHost(IAppLogger logger, TrayMenuActions actions)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(actions);

        _icon = new NotifyIcon
        {
            Text = Title,
            Icon = ResolveIcon(),
            Visible = true
        };
        _icon.ContextMenuStrip = BuildMenu(actions);
        // Double click reuses the Open action, so it behaves like the menu item, with "Open" as
        // the log context.
        _icon.DoubleClick += (_, _) => Run(actions.Open, "Open");
    }

    public void ShowBalloon(int timeoutMs, string title, string text)
    {
        // After Dispose the call does nothing, so balloon requests never reach the disposed
        // NotifyIcon.
        if (!_disposed)
        {
            _icon.ShowBalloonTip(timeoutMs, title, text, ToolTipIcon.Info);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The icon is hidden before the menu and the icon are disposed; a second Dispose call
        // returns at the flag.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }

    private ContextMenuStrip BuildMenu(TrayMenuActions actions)
    {
        var menu = new ContextMenuStrip();
        // The first item shows the title and is disabled, so clicking it does nothing.
        menu.Items.Add(Title).Enabled = false;
        menu.Items.Add(new ToolStripSeparator());

        AddItem(menu, "Modo Eco / Reuniones", actions.EcoMode);
        AddItem(menu, "Modo Equilibrado", actions.BalancedMode);
        AddItem(menu, "Modo gamer", actions.GamerMode);

        menu.Items.Add(new ToolStripSeparator());
        AddItem(menu, "Alternar Prioridad Dinámica (CPU Boost)", actions.ToggleEngine);

        menu.Items.Add(new ToolStripSeparator());
        AddItem(menu, "Abrir JaldeZo", actions.Open);
        AddItem(menu, "Salir de JaldeZo", actions.Exit);
        return menu;
    }

    private void AddItem(ContextMenuStrip menu, string text, Action action)
    {
        // The visible item text also serves as the log context if the action throws.
        menu.Items.Add(text, null, (_, _) => Run(action, text));
    }

    /// <summary>
    /// Catches any exception from the action and logs it, so a failing handler never propagates out
    /// of the click event.
    /// </summary>
    private void Run(Action action, string context)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.Error($"Error en la acción de bandeja '{context}'.", ex);
        }
    }

    /// <summary>
    /// Order: executable's associated icon, then the pack resource, then Assets/app.ico beside the
    /// base directory. Each step returns null on absence or error, so SystemIcons.Application is
    /// the final fallback.
    /// </summary>
    private Icon ResolveIcon() =>
        TryExtractProcessIcon() ?? TryLoadResourceIcon() ?? TryLoadFileIcon() ?? SystemIcons.Application;

    private Icon? TryExtractProcessIcon()
    {
        try
        {
            // Environment.ProcessPath y, como respaldo, el módulo principal del proceso.
            string? path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            // An empty path or a file that does not exist yields null, which moves the chain to
            // the next source.
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? Icon.ExtractAssociatedIcon(path) : null;
        }
        catch (Exception ex)
        {
            _logger.Warn("Error controlado al extraer el icono del proceso", ex);
            return null;
        }
    }

    private Icon? TryLoadResourceIcon()
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
            return resource?.Stream is not null ? new Icon(resource.Stream) : null;
        }
        catch (Exception ex)
        {
            _logger.Warn("Error controlado al cargar el icono incrustado", ex);
            return null;
        }
    }

    private Icon? TryLoadFileIcon()
    {
        try
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
            return File.Exists(path) ? new Icon(path) : null;
        }
        catch (Exception ex)
        {
            _logger.Warn("Error controlado al cargar app.ico del disco", ex);
            return null;
        }
    }
}
