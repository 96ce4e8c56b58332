/*
 * Builds the whole overview page's visual tree in C# rather than markup, and keeps the view's name
 * lookup working as markup-loaded views would. InitializeComponent creates one NameScope, passes
 * it to the header, hero and footer factories, which register their named elements into it, and
 * then attaches the scope to the view and completes it. Every binding path is resolved against the
 * view's DataContext, the page view model. Sidebar and list parts re-target to its ListViewModel.
 * Small helpers create brushes, let icons and labels borrow their enclosing Button's properties,
 * register names, and route fixed UI text through the UiText markup extension.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.ReactiveUI;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Components;
using Path = Avalonia.Controls.Shapes.Path;

namespace Gml.Launcher.Views.Pages;

/// <summary>
/// Главная страница
/// </summary>
public partial class OverviewPageView : ReactiveUserControl<OverviewPageViewModel>
{
    /// <summary>
    /// The UiText markup extension is called from code here, so it needs an IServiceProvider; this
    /// one answers null for every service, so any extension that depends on a service from the
    /// XAML parser gets nothing.
    /// </summary>
    private static readonly IServiceProvider EmptyServices = new EmptyServiceProvider();

    /// <summary>
    /// Creates the scope before any factory runs, because CreateHeader, CreateHero and CreateFooter
    /// register names into it while the tree is still being built. Grid children draw in order, so
    /// later ones cover earlier ones. The background image comes first. Three gradient borders are
    /// layered over it with IsHitTestVisible off, so they shade the image without swallowing
    /// clicks. The sidebar is alone in the 78-pixel column 0. The content grid uses rows of 79,
    /// star and 118 for header, hero and footer. The ban border is added last, so when IsBanned is
    /// true it paints an opaque card over the content column.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("78,*"),
            Background = Solid(0xFF080D0E),
            Children =
            {
                new BackgroundComponent
                {
                    [Grid.ColumnProperty] = 1,
                    [!AsyncStreamToImageLoader.SourceProperty] = new Binding("ListViewModel.SelectedProfile.Background")
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.FromUInt32(0xFF000000), 0),
                            new GradientStop(Color.FromUInt32(0xD4000000), 0.3),
                            new GradientStop(Color.FromUInt32(0x6E000000), 0.56),
                            new GradientStop(Color.FromUInt32(0x1A000000), 0.8),
                            new GradientStop(Color.FromUInt32(0x00000000), 0.94)
                        }
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.FromUInt32(0xED04090A), 0),
                            new GradientStop(Color.FromUInt32(0x0004090A), 0.48)
                        }
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.FromUInt32(0x0EFADB0A), 0),
                            new GradientStop(Color.FromUInt32(0x00FADB0A), 0.35)
                        }
                    }
                },
                CreateSidebar(),
                new Grid
                {
                    [Grid.ColumnProperty] = 1,
                    RowDefinitions = new RowDefinitions("79,*,118"),
                    Margin = new Thickness(42, 0, 34, 29),
                    Children =
                    {
                        CreateHeader(scope),
                        CreateHero(scope),
                        CreateFooter(scope)
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Background = Solid(0xFF080D0E),
                    Margin = new Thickness(34, 96, 28, 126),
                    [!Visual.IsVisibleProperty] = new Binding("IsBanned"),
                    Child = new BanCard
                    {
                        Width = 600,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Lays out the sidebar in three rows of 80, star and 80: the logo at the top, the server list
    /// in the middle and the logout button at the bottom. The ServerListComponent gets its
    /// DataContext bound to ListViewModel, so its own bindings resolve against that object instead
    /// of the page view model. The logout icon is a Path whose Fill is bound to the enclosing
    /// Button's Foreground, so whatever colour the rc-link or rc-logout styles give the button also
    /// colours the icon. Its tooltip text goes through Localized.
    /// </summary>
    private static Control CreateSidebar() => new Border
    {
        Background = Solid(0xFF000000),
        BorderBrush = Solid(0x25FFFFFF),
        BorderThickness = new Thickness(0, 0, 1, 0),
        Child = new Grid
        {
            RowDefinitions = new RowDefinitions("80,*,80"),
            Children =
            {
                new Image
                {
                    // The bitmap is opened from an embedded asset synchronously, once per
                    // CreateSidebar call. If the resource cannot be opened, AssetLoader.Open
                    // throws, and construction of the whole page fails with it.
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://ElraRel/Assets/Images/crown.png"))),
                    Width = 49,
                    Height = 49,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 23, 0, 0)
                },
                new ServerListComponent
                {
                    [Grid.RowProperty] = 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!StyledElement.DataContextProperty] = new Binding("ListViewModel")
                },
                Localized(new Button
                {
                    [Grid.RowProperty] = 2,
                    Classes = { "rc-link", "rc-logout" },
                    [!Button.CommandProperty] = new Binding("LogoutCommand"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Content = new Path
                    {
                        Data = Geometry.Parse("M7.89535 9.23C7.45785 9.23 7.11192 9.57 7.11192 10C7.11192 10.42 7.45785 10.77 7.89535 10.77H14V15.55C14 18 11.9753 20 9.47238 20H4.51744C2.02471 20 0 18.01 0 15.56V4.45C0 1.99 2.03488 0 4.52762 0H9.49273C11.9753 0 14 1.99 14 4.44V9.23H7.89535ZM17.6302 6.5402L20.5502 9.4502C20.7002 9.6002 20.7802 9.7902 20.7802 10.0002C20.7802 10.2002 20.7002 10.4002 20.5502 10.5402L17.6302 13.4502C17.4802 13.6002 17.2802 13.6802 17.0902 13.6802C16.8902 13.6802 16.6902 13.6002 16.5402 13.4502C16.2402 13.1502 16.2402 12.6602 16.5402 12.3602L18.1402 10.7702H14.0002V9.2302H18.1402L16.5402 7.6402C16.2402 7.3402 16.2402 6.8502 16.5402 6.5502C16.8402 6.2402 17.3302 6.2402 17.6302 6.5402Z"),
                        [!Shape.FillProperty] = FromParentButton("Foreground"),
                        Width = 21,
                        Height = 21,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }, ToolTip.TipProperty, "Выйти из аккаунта")
            }
        }
    };

    /// <summary>
    /// Splits the header into an Auto column for the brand and a star column for the links. The
    /// links panel is right-aligned inside the star column, so it hugs the right edge however wide
    /// the window is. Each link button binds the same GoToUrlCommand and differs only in its fixed
    /// CommandParameter. The profile button instead binds GoProfileCommand and shows the user's
    /// head image and name. Its avatar border is registered as PlayerAvatar in the shared scope, so
    /// it can be found by name later.
    /// </summary>
    private static Control CreateHeader(INameScope scope) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        Margin = new Thickness(0, 34, 0, 0),
        Children =
        {
            new StackPanel
            {
                // The title and the small label sit side by side, 12 pixels apart, and are centred
                // vertically within the 79-pixel header row.
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // Two Runs make up one TextBlock, so the second word can take the accent
                        // brush while both share font, size and letter spacing. The trailing
                        // character of the first Run is a non-breaking space, so the two words are
                        // never split onto separate lines.
                        FontSize = 18,
                        FontWeight = FontWeight.ExtraBold,
                        LetterSpacing = -1.35,
                        Inlines = new InlineCollection
                        {
                            new Run("NORTH\u00A0"),
                            new Run("HOLD") { Foreground = Solid(0xFFFADB0A) }
                        }
                    },
                    Localized(new TextBlock
                    {
                        FontSize = 9,
                        FontWeight = FontWeight.Bold,
                        LetterSpacing = 1.71,
                        Foreground = Solid(0xFFA5ADAE),
                        VerticalAlignment = VerticalAlignment.Center
                    }, TextBlock.TextProperty, "ЛАУНЧЕР")
                }
            },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 16,
                Children =
                {
                    Localized(new Button
                    {
                        Classes = { "rc-link", "rc-social" },
                        [!Button.CommandProperty] = new Binding("GoToUrlCommand"),
                        CommandParameter = "https://community.example/support",
                        Content = new SupportIcon
                        {
                            [!Shape.StrokeProperty] = FromParentButton("Foreground")
                        }
                    }, ToolTip.TipProperty, "Поддержка"),
                    new Button
                    {
                        Classes = { "rc-link" },
                        [!Button.CommandProperty] = new Binding("GoToUrlCommand"),
                        CommandParameter = "https://community.example/devlog",
                        Content = Localized(new TextBlock
                        {
                            [!TextBlock.ForegroundProperty] = FromParentButton("Foreground"),
                            [!TextBlock.FontSizeProperty] = FromParentButton("FontSize"),
                            [!TextBlock.FontWeightProperty] = FromParentButton("FontWeight")
                        }, TextBlock.TextProperty, "Дневник разработчика")
                    },
                    new Button
                    {
                        Classes = { "rc-link", "rc-social" },
                        [!Button.CommandProperty] = new Binding("GoToUrlCommand"),
                        CommandParameter = "https://community.example/discord",
                        [ToolTip.TipProperty] = "Discord",
                        Content = new Path
                        {
                            Data = Geometry.Parse("M18.5 5.4a16 16 0 0 0-3.8-1.2l-.5 1.1a14 14 0 0 0-4.4 0l-.5-1.1a16 16 0 0 0-3.8 1.2C3.1 8.9 2.4 12.3 2.7 15.7a16 16 0 0 0 4.7 2.4l1-1.6-1.5-.7.4-.3a11 11 0 0 0 9.4 0l.4.3-1.5.7 1 1.6a16 16 0 0 0 4.7-2.4c.4-4-.7-7.3-2.8-10.3ZM8.6 14.1c-.9 0-1.6-.8-1.6-1.8s.7-1.8 1.6-1.8 1.6.8 1.6 1.8-.7 1.8-1.6 1.8Zm6.8 0c-.9 0-1.6-.8-1.6-1.8s.7-1.8 1.6-1.8 1.6.8 1.6 1.8-.7 1.8-1.6 1.8Z"),
                            [!Shape.FillProperty] = FromParentButton("Foreground"),
                            Width = 19,
                            Height = 19,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new Button
                    {
                        Classes = { "rc-link", "rc-social" },
                        [!Button.CommandProperty] = new Binding("GoToUrlCommand"),
                        CommandParameter = "https://community.example/telegram",
                        [ToolTip.TipProperty] = "Telegram",
                        Content = new Path
                        {
                            Data = Geometry.Parse("M21.5 3.2 2.9 10.4c-1.3.5-1.3 1.2-.2 1.6l4.8 1.5 1.8 5.7c.2.6.1.8.8.8.5 0 .8-.2 1.1-.6l2.6-2.5 5.1 3.8c.9.5 1.6.2 1.8-.9l3.1-14.8c.3-1.4-.5-2-1.5-1.8ZM8.4 13.2l10.9-6.9c.5-.3 1-.1.6.2l-9 8.2-.3 3.1-2.2-4.6Z"),
                            [!Shape.FillProperty] = FromParentButton("Foreground"),
                            Width = 18,
                            Height = 18,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new Border
                    {
                        BorderBrush = Solid(0x30FFFFFF),
                        BorderThickness = new Thickness(1, 0, 0, 0),
                        Padding = new Thickness(16, 0, 0, 0),
                        Child = Localized(new Button
                        {
                            Classes = { "rc-link", "rc-profile" },
                            [!Button.CommandProperty] = new Binding("GoProfileCommand"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 9,
                                Children =
                                {
                                    Named(scope, "PlayerAvatar", new Border
                                    {
                                        Width = 32,
                                        Height = 32,
                                        CornerRadius = new CornerRadius(0),
                                        Background = Solid(0xFF202A27),
                                        BorderThickness = new Thickness(0),
                                        ClipToBounds = true,
                                        Child = new Image
                                        {
                                            [!AsyncUserHeadLoader.UserUuidProperty] = new Binding("User.Uuid"),
                                            Stretch = Stretch.UniformToFill
                                        }
                                    }),
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("User.Name"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            }
                        }, ToolTip.TipProperty, "Личный кабинет на сайте")
                    }
                }
            }
        }
    };

    /// <summary>
    /// Builds the star row between header and footer as one grid cell holding three overlapping
    /// children. The top-aligned HeroCopy is shown only while ListViewModel.HasSelectedProfile is
    /// true. The download panel and the error panel are both bottom-aligned with the same 22-pixel
    /// bottom margin, so they occupy the same spot. When IsProcessing and HasError are true
    /// together, the error panel, added later, is drawn over the download panel. The status dot and
    /// status text both pass SelectedProfile.Servers through ServerAvailabilityConverter. The dot
    /// asks with the parameter "color" to get its background, and the text asks with no parameter.
    /// </summary>
    private static Control CreateHero(INameScope scope) => Named(scope, "Hero", new Grid
    {
        [Grid.RowProperty] = 1,
        Children =
        {
            Named(scope, "HeroCopy", new StackPanel
            {
                Margin = new Thickness(0, 81, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Spacing = 0,
                [!Visual.IsVisibleProperty] = new Binding("ListViewModel.HasSelectedProfile"),
                Children =
                {
                    Named(scope, "KingdomTitle", new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ListViewModel.SelectedProfile.Name"),
                        FontSize = 88,
                        FontWeight = FontWeight.ExtraBold,
                        LetterSpacing = 2.2,
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 91.52,
                        Margin = new Thickness(0, 0, 0, 12)
                    }),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ListViewModel.SelectedProfile.Description"),
                        Foreground = Solid(0xFF52AC62),
                        FontSize = 19,
                        LineHeight = 27.55,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 720,
                        HorizontalAlignment = HorizontalAlignment.Left
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 18,
                        Margin = new Thickness(0, 27, 0, 0),
                        Children =
                        {
                            Localized(new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 7,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    Named(scope, "ServerStatusDot", new Border
                                    {
                                        Width = 7,
                                        Height = 7,
                                        CornerRadius = new CornerRadius(4),
                                        [!Border.BackgroundProperty] = new Binding("ListViewModel.SelectedProfile.Servers")
                                        {
                                            Converter = new ServerAvailabilityConverter(),
                                            ConverterParameter = "color"
                                        },
                                        VerticalAlignment = VerticalAlignment.Center
                                    }),
                                    Named(scope, "ServerStatusText", new TextBlock
                                    {
                                        FontSize = 11,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = Solid(0xFFC5CDCC),
                                        [!TextBlock.TextProperty] = new Binding("ListViewModel.SelectedProfile.Servers")
                                        {
                                            Converter = new ServerAvailabilityConverter()
                                        }
                                    })
                                }
                            }, ToolTip.TipProperty, "По последней проверке игрового сервера"),
                            new Border
                            {
                                BorderBrush = Solid(0x24FFFFFF),
                                BorderThickness = new Thickness(1, 0, 0, 0),
                                Padding = new Thickness(18, 0, 0, 0),
                                Child = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 5,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        Localized(new TextBlock
                                        {
                                            FontSize = 11,
                                            FontWeight = FontWeight.SemiBold,
                                            Foreground = Solid(0xFFC5CDCC),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }, TextBlock.TextProperty, "Сейчас в игре"),
                                        new TextBlock
                                        {
                                            Foreground = Solid(0xFF52AC62),
                                            FontSize = 16,
                                            FontWeight = FontWeight.ExtraBold,
                                            [!TextBlock.TextProperty] = new Binding("ListViewModel.SelectedProfile.Servers")
                                            {
                                                Converter = new SumServersOnlineConverter()
                                            }
                                        }
                                    }
                                }
                            },
                            new Border
                            {
                                BorderBrush = Solid(0x24FFFFFF),
                                BorderThickness = new Thickness(1, 0, 0, 0),
                                Padding = new Thickness(18, 0, 0, 0),
                                Child = new TextBlock
                                {
                                    FontSize = 11,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = Solid(0xFFC5CDCC),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Inlines = new InlineCollection
                                    {
                                        new Run("Minecraft "),
                                        new Run
                                        {
                                            [!Run.TextProperty] = new Binding("ListViewModel.SelectedProfile.GameVersion")
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }),
            Named(scope, "DownloadPanel", new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 22),
                CornerRadius = new CornerRadius(16),
                Background = Solid(0xD6050B0D),
                BorderBrush = Solid(0x29FFFFFF),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(17, 14, 17, 15),
                [!Visual.IsVisibleProperty] = new Binding("IsProcessing"),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,5"),
                    RowSpacing = 11,
                    Children =
                    {
                        new Grid
                        {
                            // Gives the headline the star column and lets the description and
                            // percentage size to their content, so a long headline is squeezed
                            // before the others. The percentage is shown only while HasProgress is
                            // true and formats ProgressValue with "{0}%". The progress bar below
                            // has Maximum 100 and turns indeterminate through the "!" negation in
                            // the binding path when HasProgress is false. A ProgressValue of 42
                            // therefore reads "42%" and fills 42 of 100.
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // Headline and Description are read from the page view model
                                    // itself, not from ListViewModel, unlike the profile texts
                                    // above.
                                    [!TextBlock.TextProperty] = new Binding("Headline"),
                                    FontSize = 11,
                                    FontWeight = FontWeight.SemiBold
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    [!TextBlock.TextProperty] = new Binding("Description"),
                                    FontSize = 11,
                                    Foreground = Solid(0xFFAEB6B8),
                                    Margin = new Thickness(10, 0, 10, 0)
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 2,
                                    [!Visual.IsVisibleProperty] = new Binding("HasProgress"),
                                    [!TextBlock.TextProperty] = new Binding("ProgressValue") { StringFormat = "{0}%" },
                                    FontSize = 12,
                                    FontWeight = FontWeight.ExtraBold,
                                    Foreground = Solid(0xFFFADB0A)
                                }
                            }
                        },
                        new ProgressBar
                        {
                            [Grid.RowProperty] = 1,
                            Height = 5,
                            [!ProgressBar.IsIndeterminateProperty] = new Binding("!HasProgress"),
                            [!ProgressBar.ValueProperty] = new Binding("ProgressValue"),
                            Maximum = 100,
                            Foreground = Solid(0xFFFADB0A),
                            Background = Solid(0xFF252525)
                        }
                    }
                }
            }),
            new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 22),
                CornerRadius = new CornerRadius(16),
                Background = Solid(0xF0000000),
                BorderBrush = Solid(0xFFAA0000),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(16),
                [!Visual.IsVisibleProperty] = new Binding("HasError"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new StackPanel
                        {
                            // Stacks the localized error title above the message. The message sits
                            // in a ScrollViewer capped at 120 pixels high, so a long error text
                            // scrolls instead of pushing the panel up over the hero copy. The
                            // close button sits in the Auto column, aligned to the top, and
                            // invokes CloseErrorCommand.
                            Spacing = 8,
                            Children =
                            {
                                Localized(new TextBlock
                                {
                                    FontWeight = FontWeight.Bold,
                                    Foreground = Solid(0xFFAA0000)
                                }, TextBlock.TextProperty, "Ошибка"),
                                new ScrollViewer
                                {
                                    MaxHeight = 120,
                                    Content = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                                        TextWrapping = TextWrapping.Wrap,
                                        FontWeight = FontWeight.SemiBold
                                    }
                                }
                            }
                        },
                        Localized(new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "rc-link" },
                            Content = "×",
                            [!Button.CommandProperty] = new Binding("CloseErrorCommand"),
                            VerticalAlignment = VerticalAlignment.Top
                        }, ToolTip.TipProperty, "Закрыть")
                    }
                }
            }
        }
    });

    /// <summary>
    /// Builds the play button first as a local variable, because its style classes are bound with
    /// BindClass calls, and those cannot be written inside an object initializer. The footer then
    /// places it, wrapped in a rounded border, at the end of the right-hand action row.
    /// </summary>
    private static Control CreateFooter(INameScope scope)
    {
        // The button is disabled while IsBanned is true. Its content holds an icon and a play
        // label, both visible only when not banned, and a banned label visible only when banned.
        // Because the visibility bindings are exact opposites, just one of the two labels shows
        // for any value of IsBanned. The button is registered as PlayButton in the shared scope.
        var playButton = Named(scope, "PlayButton", new Button
        {
            Classes = { "rc-play" },
            MinWidth = 164,
            [!InputElement.IsEnabledProperty] = new Binding("!IsBanned"),
            [!Button.CommandProperty] = new Binding("PlayCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Path
                    {
                        // Icon visibility and fill are bound separately. The fill follows the
                        // Button's Foreground, so a style that changes the button's colour for its
                        // busy or banned class recolours the icon too.
                        [!Visual.IsVisibleProperty] = new Binding("!IsBanned"),
                        Data = Geometry.Parse("M7 4.8 L20 12 L7 20 Z"),
                        Width = 17,
                        Height = 17,
                        Stretch = Stretch.Uniform,
                        [!Shape.FillProperty] = FromParentButton("Foreground")
                    },
                    Localized(new TextBlock
                    {
                        [!Visual.IsVisibleProperty] = new Binding("!IsBanned"),
                        FontSize = 13,
                        FontWeight = FontWeight.ExtraBold,
                        LetterSpacing = 0.91,
                        [!TextBlock.ForegroundProperty] = FromParentButton("Foreground"),
                        VerticalAlignment = VerticalAlignment.Center
                    }, TextBlock.TextProperty, "ИГРАТЬ"),
                    Localized(new TextBlock
                    {
                        [!Visual.IsVisibleProperty] = new Binding("IsBanned"),
                        FontSize = 13,
                        FontWeight = FontWeight.ExtraBold,
                        [!TextBlock.ForegroundProperty] = FromParentButton("Foreground"),
                        VerticalAlignment = VerticalAlignment.Center
                    }, TextBlock.TextProperty, "ДОСТУП ЗАКРЫТ")
                }
            }
        });
        // Adds the busy style class while IsProcessing is true and removes it when it turns false,
        // so styles can restyle the button during a download without touching its content.
        playButton.BindClass("busy", new Binding("IsProcessing"), null);
        // The banned class tracks IsBanned in the same way, alongside the IsEnabled binding on the
        // button itself.
        playButton.BindClass("banned", new Binding("IsBanned"), null);

        // Places the footer in content row 2. The top padding of 20 separates it from the hero.
        // News takes the star column and the action buttons take the Auto column, 26 pixels apart.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Padding = new Thickness(0, 20, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 26,
                Children =
                {
                    new Button
                    {
                        // Unlike the header links, this button takes its CommandParameter from
                        // LastNewsUrl, so the same GoToUrlCommand opens whatever address the view
                        // model currently holds. The title and content lines are trimmed with an
                        // ellipsis inside MaxWidth 440 rather than wrapping, which keeps the
                        // footer inside its 118-pixel row.
                        Classes = { "rc-news" },
                        [!Button.CommandProperty] = new Binding("GoToUrlCommand"),
                        [!Button.CommandParameterProperty] = new Binding("LastNewsUrl"),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        MaxWidth = 440,
                        Content = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                Localized(new TextBlock
                                {
                                    Classes = { "rc-news-meta", "rc-news-kicker" },
                                    FontSize = 9,
                                    FontWeight = FontWeight.Bold,
                                    LetterSpacing = 0.72
                                }, TextBlock.TextProperty, "ПОСЛЕДНЯЯ НОВОСТЬ"),
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("LastNewsTitle"),
                                    FontWeight = FontWeight.Bold,
                                    FontSize = 13,
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("LastNewsContent"),
                                    Classes = { "rc-news-meta" },
                                    FontSize = 11,
                                    LineHeight = 16.5,
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 10,
                        Children =
                        {
                            Localized(new Button
                            {
                                Classes = { "rc-secondary", "rc-solid" },
                                MinWidth = 84,
                                [!Button.CommandProperty] = new Binding("GoToUrlCommand"),
                                CommandParameter = "https://shop.example/shop"
                            }, ContentControl.ContentProperty, "Лавка"),
                            Localized(new Button
                            {
                                Classes = { "rc-secondary", "rc-solid" },
                                [!Button.CommandProperty] = new Binding("GoModsCommand")
                            }, ContentControl.ContentProperty, "Моды"),
                            Localized(new Button
                            {
                                Classes = { "rc-secondary", "rc-solid" },
                                [!Button.CommandProperty] = new Binding("GoSettingsCommand")
                            }, ContentControl.ContentProperty, "Настройки"),
                            new Border
                            {
                                CornerRadius = new CornerRadius(16),
                                Child = playButton
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Reads the uint as ARGB with alpha in the top byte. 0x25FFFFFF is white at alpha 0x25, which
    /// is 37 of 255, about 15 percent opaque, while 0xFF prefixes are fully opaque. Each call
    /// returns a new immutable brush.
    /// </summary>
    private static IBrush Solid(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// The RelativeSource walks up from the target to the nearest ancestor of type Button and reads
    /// the named property there. Icons and labels inside a button therefore track its Foreground,
    /// FontSize or FontWeight as styles change them. The binding has no source until the element is
    /// attached under a Button.
    /// </summary>
    private static Binding FromParentButton(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
    };

    /// <summary>
    /// Lets an element be named and registered inside a nested initializer, because it returns the
    /// same instance it was given.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        // Setting Name lets style selectors that match by name reach the element.
        element.Name = name;
        // Registering in the scope that InitializeComponent attaches to the view is what makes the
        // name findable from the view once construction ends.
        scope.Register(name, element);
        // Returning the argument lets the call stand in place of the element in a Children list or
        // a Child assignment.
        return element;
    }

    /// <summary>
    /// Lets fixed UI text be applied to any property inline. Examples are TextBlock.Text,
    /// ContentControl.Content and ToolTip.Tip. The target is returned so the call can wrap the
    /// element in an initializer.
    /// </summary>
    private static T Localized<T>(T target, AvaloniaProperty property, string text) where T : AvaloniaObject
    {
        // Calls the markup extension directly with the empty provider, so UiText receives null for
        // any service it asks for.
        var value = new UiText(text).ProvideValue(EmptyServices);

        // When UiText returns a binding, the property is bound and keeps following it. Any other
        // result, including null, is stored once with SetValue.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);

        // Returning the same target keeps the call usable wherever the element itself was
        // expected.
        return target;
    }

    /// <summary>
    /// Supplies the IServiceProvider that ProvideValue requires when Localized calls the extension
    /// outside a markup parser.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        /// <summary>
        /// Answers null for every service type, so callers get no service of any kind.
        /// </summary>
        public object? GetService(Type serviceType) => null;
    }
}
