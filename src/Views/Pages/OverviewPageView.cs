/*
 * Sizes the overview page's hero text to the hero's size and plays a short fade on the hero copy
 * when the selected profile changes to a different name. The profile subscription exists only
 * while the control is attached and its data context is an OverviewPageViewModel. Attaching or
 * changing the data context rebuilds the subscription, and detaching removes it. Any running fade
 * is cancelled in each of these cases. Fades share one cancellation source under a lock, so a new
 * switch stops the previous fade.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using Gml.Client.GameLoader;
using Gml.Dto.Profile;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Sentry;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Views.Pages;

public partial class OverviewPageView : ReactiveUserControl<OverviewPageViewModel>
{
    /// <summary>
    /// Guards _worldAnimation, which cancelling, starting and finishing a fade all read or replace.
    /// </summary>
    private readonly object _animationSync = new();
    private IDisposable? _profileSubscription;
    private string? _lastWorld;
    private CancellationTokenSource? _worldAnimation;
    private bool _attached;

    public OverviewPageView()
    {
        this.WhenActivated((Action<IDisposable> _) => { });

        InitializeComponent();

        var hero = this.FindControl<Grid>("Hero")!;
        var copy = this.FindControl<StackPanel>("HeroCopy")!;
        var title = this.FindControl<TextBlock>("KingdomTitle")!;

        hero.SizeChanged += (_, _) =>
        {
            // Places the copy 18% down the hero: a 500-high hero gives a top margin of 90.
            copy.Margin = new Thickness(0, hero.Bounds.Height * 0.18, 0, 0);

            // The large size needs both a width of at least 900 and a height of at least 420. At
            // 88, the line height is 91.52 and the letter spacing 2.2.
            title.FontSize = hero.Bounds.Width >= 900 && hero.Bounds.Height >= 420 ? 88 : 68;
            title.LineHeight = title.FontSize * 1.04;
            title.LetterSpacing = title.FontSize * 0.025;
        };

        DataContextChanged += (_, _) => SubscribeToWorldChanges();

        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            SubscribeToWorldChanges();
        };

        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            _profileSubscription?.Dispose();
            _profileSubscription = null;
            CancelWorldAnimation();
        };
    }

    private void SubscribeToWorldChanges()
    {
        // Drops any earlier subscription first, so at most one stays live across repeated context
        // or attach events.
        _profileSubscription?.Dispose();
        _profileSubscription = null;
        CancelWorldAnimation();

        if (!_attached || DataContext is not OverviewPageViewModel viewModel)
            return;

        // Seeds the last name so a later event for the same profile does not animate.
        _lastWorld = viewModel.ListViewModel.SelectedProfile?.Name;
        _profileSubscription = viewModel.ListViewModel.ProfileChanged
            .ObserveOn(AvaloniaScheduler.Instance)
            .Subscribe(profile =>
            {
                // Skips events that arrive after a detach or after the data context moved to
                // another view model.
                if (!_attached || DataContext != viewModel || profile is null)
                    return;

                var previousWorld = _lastWorld;
                _lastWorld = profile.Name;
                // Fades only when a previous name was known and differs from the new one.
                if (previousWorld is not null && previousWorld != profile.Name)
                    _ = AnimateWorldSwitchAsync();
            });
    }

    private void CancelWorldAnimation()
    {
        CancellationTokenSource? animation;
        lock (_animationSync)
        {
            animation = _worldAnimation;
            _worldAnimation = null;
            animation?.Cancel();
        }
    }

    private async Task AnimateWorldSwitchAsync()
    {
        CancelWorldAnimation();
        var animation = new CancellationTokenSource();
        lock (_animationSync)
        {
            _worldAnimation = animation;
        }

        var copy = this.FindControl<StackPanel>("HeroCopy")!;
        var effect = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(220),
            Easing = new CubicEaseOut(),
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0),
                    Setters = { new Setter(OpacityProperty, 0.78) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters = { new Setter(OpacityProperty, 1d) }
                }
            }
        };

        try
        {
            // Cancellation ends the fade early and is swallowed, since a newer switch or a detach
            // causes it.
            await effect.RunAsync(copy, animation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
        finally
        {
            lock (_animationSync)
            {
                // Clears the field only if it still holds this run's source, so a fade started
                // meanwhile keeps its own.
                if (ReferenceEquals(_worldAnimation, animation))
                    _worldAnimation = null;
                animation.Dispose();
            }
        }
    }
}
