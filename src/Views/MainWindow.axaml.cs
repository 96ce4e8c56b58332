/*
 * Runs a launcher window that handles its own moving and resizing, remembers its size and hides
 * itself while a game is running. Tunnel-routed pointer handlers turn left presses on
 * non-interactive areas into move or resize drags, and set edge cursors on hover. The size is
 * saved to and restored from an IStorageService resolved through Splat's locator. The view model's
 * GameLaunched stream toggles visibility, and closing disposes that subscription and pushes false
 * into the view model's OnClosed subject.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    /// <summary>
    /// Stays false until OnOpened, so SizeChanged events raised before the window opens are never
    /// written to storage.
    /// </summary>
    private bool _canPersistWindowSize;
    private IDisposable? _gameSubscription;
    /// <summary>
    /// Set in OnClosed so a GameLaunched value already queued on the UI scheduler cannot Show a
    /// window that has closed.
    /// </summary>
    private bool _closed;

    public MainWindow()
    {
        this.WhenActivated(_ => { });
        AvaloniaXamlLoader.Load(this);

        // Tunnel routing lets the window see presses before child controls do, and IsInteractive
        // then leaves presses aimed at controls alone.
        AddHandler(PointerPressedEvent, HandleWindowPointerPressed, RoutingStrategies.Tunnel, false);
        AddHandler(PointerMovedEvent, HandleWindowPointerMoved, RoutingStrategies.Tunnel, false);

        Title = "ElraRel";
        SizeChanged += async (_, e) =>
            {
                // Only normal-state sizes at or above the minimums are saved, so maximized or
                // minimized dimensions never replace the remembered size.
                if (!_canPersistWindowSize
                    || WindowState != WindowState.Normal
                    || e.NewSize.Width < MinWidth
                    || e.NewSize.Height < MinHeight)
                {
                    return;
                }

                try
                {
                    var storageService = Splat.Locator.Current.GetService<Core.Services.IStorageService>();

                    if (storageService != null)
                    {
                        // Stored as a two-element [width, height] array, the shape
                        // RestoreWindowSizeAsync checks for; any storage exception is swallowed.
                        await storageService.SetAsync(
                            "LauncherWindowSize",
                            new[] { e.NewSize.Width, e.NewSize.Height });
                    }
                }
                catch (Exception)
                {
                }
            };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Dropping the old subscription first stops a previous view model from toggling visibility
        // after DataContext changes, including a change to null.
        _gameSubscription?.Dispose();
        _gameSubscription = null;

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        _gameSubscription = viewModel.GameLaunched
            .ObserveOn(AvaloniaScheduler.Instance)
            .Subscribe(isActive =>
            {
                if (_closed)
                {
                    return;
                }

                if (isActive)
                {
                    Hide();
                }
                else
                {
                    Show();
                }
            });
    }

    public async Task RestoreWindowSizeAsync()
    {
        try
        {
            var storageService = Splat.Locator.Current.GetService<Core.Services.IStorageService>();
            var size = storageService == null
                ? null
                : await storageService.GetAsync<double[]>("LauncherWindowSize");

            // Example: with minimums of 800 and 500, a stored [1000, 600] is applied, while [NaN,
            // 600], [700, 600] or a three-element array leaves the current size.
            if (size != null
                && size.Length == 2
                && double.IsFinite(size[0])
                && double.IsFinite(size[1])
                && size[0] >= MinWidth
                && size[1] >= MinHeight)
            {
                Width = size[0];
                Height = size[1];
            }
        }
        catch (Exception)
        {
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        _canPersistWindowSize = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before disposing so callbacks already scheduled see the window as closed.
        _closed = true;
        _gameSubscription?.Dispose();
        _gameSubscription = null;
        SendCloseEvent();
        base.OnClosed(e);
    }

    private void SendCloseEvent()
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.OnClosed.OnNext(false);
        }
    }
    
    private static bool IsInteractive(object? source)
    {
        // Checks the source and all its visual ancestors; a source that is not a Visual counts as
        // non-interactive.
        return source is Visual visual && visual
            .GetVisualAncestors()
            .Prepend(visual)
            .Any(node => node is Button or TextBox or SelectingItemsControl
                or RangeBase or Thumb);
    }

    /// <summary>
    /// Corners use a 16-pixel square and are tested before the 8-pixel edge bands. In an 800×600
    /// window, (10, 10) gives NorthWest, (5, 300) gives West, and (12, 300) gives null because 12
    /// is past the 8-pixel band and y is outside both corner ranges.
    /// </summary>
    private WindowEdge? ResizeEdge(Point point)
    {
        if (!CanResize || WindowState != WindowState.Normal)
        {
            return null;
        }

        var left = point.X <= 8;
        var right = point.X >= Bounds.Width - 8;
        var top = point.Y <= 8;
        var bottom = point.Y >= Bounds.Height - 8;

        if (point.X <= 16 && point.Y <= 16) return WindowEdge.NorthWest;
        if (point.X >= Bounds.Width - 16 && point.Y <= 16) return WindowEdge.NorthEast;
        if (point.X <= 16 && point.Y >= Bounds.Height - 16) return WindowEdge.SouthWest;
        if (point.X >= Bounds.Width - 16 && point.Y >= Bounds.Height - 16) return WindowEdge.SouthEast;
        if (left) return WindowEdge.West;
        if (right) return WindowEdge.East;
        if (top) return WindowEdge.North;
        if (bottom) return WindowEdge.South;

        return null;
    }

    private void HandleWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);

        if (!point.Properties.IsLeftButtonPressed || IsInteractive(e.Source))
        {
            return;
        }

        // A null edge means the press is inside the window body, so it starts a move drag.
        var resizeEdge = ResizeEdge(e.GetPosition(this));

        if (resizeEdge is { } edge)
        {
            ResizeWindow(edge, e);
        }
        else
        {
            MoveWindow(e);
        }

        // Marking handled keeps the press from continuing to the control under the pointer after a
        // drag starts.
        e.Handled = true;
    }

    private void HandleWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        // Over interactive controls or away from edges the edge is null, so the switch falls back
        // to the arrow cursor.
        var edge = IsInteractive(e.Source) ? null : ResizeEdge(e.GetPosition(this));
        var cursor = edge switch
        {
            WindowEdge.North or WindowEdge.South => StandardCursorType.SizeNorthSouth,
            WindowEdge.East or WindowEdge.West => StandardCursorType.SizeWestEast,
            WindowEdge.NorthWest => StandardCursorType.TopLeftCorner,
            WindowEdge.NorthEast => StandardCursorType.TopRightCorner,
            WindowEdge.SouthWest => StandardCursorType.BottomLeftCorner,
            WindowEdge.SouthEast => StandardCursorType.BottomRightCorner,
            _ => StandardCursorType.Arrow
        };

        Cursor = new Cursor(cursor);
    }

    /// <summary>
    /// Derived windows can override these to replace the platform move and resize drags.
    /// </summary>
    protected virtual void MoveWindow(PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    protected virtual void ResizeWindow(WindowEdge edge, PointerPressedEventArgs e)
    {
        BeginResizeDrag(edge, e);
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        SendCloseEvent();
    }
}
