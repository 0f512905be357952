using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Navigation;
using VelriNor.Console.ViewModels.Shell;
using VelriNor.Console.Views.Controls;
using VelriNor.Console.Views.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace VelriNor.Console.Views.Shell;

public partial class MainShellView : UserControl
{
    public MainShellView()
    {
        InitializeComponent();
        // Ctrl+K, as the search box's placeholder says, jumps to the search from anywhere in the shell.
        AddHandler(KeyDownEvent, OnShellKeyDown, RoutingStrategies.Tunnel);
    }

    public ShellViewModel? ViewModel => DataContext as ShellViewModel;

    private void OnShellKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.K && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Assigned while the tree is built in InitializeComponent. The key handler and menu click
    /// handler rely on that having run first.
    /// </summary>
    private TextBox SearchBox = null!;
    private Popup SearchPopup = null!;
    private Button ProfileButton = null!;

    /// <summary>
    /// Up and Down are marked handled so the TextBox does not also move its caret. Enter is only
    /// consumed when a result is highlighted; otherwise it reaches the TextBox as usual.
    /// </summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                ViewModel?.Search.Highlight(+1);
                e.Handled = true;
                break;
            case Key.Up:
                ViewModel?.Search.Highlight(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                // The popup is closed after selecting, so the dropdown does not stay over the page
                // that the selection opens.
                if (ViewModel?.Search.HighlightedResult is { } result)
                {
                    ViewModel.Search.SelectResult(result);
                    ViewModel.Search.IsOpen = false;
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                // Escape closes the results but leaves the query text in place.
                ViewModel!.Search.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Hides the account flyout after any of its menu entries is clicked. The hide waits until the
    /// click's command has run: a hidden flyout's entries lose the shell's DataContext, and with it
    /// their command.
    /// </summary>
    private void OnProfileMenuClicked(object? sender, RoutedEventArgs e)
    {
        Dispatcher.UIThread.Post(() => ProfileButton.Flyout?.Hide());
    }

    /// <summary>
    /// Names are registered while the tree is built. The scope is attached to this control only
    /// after the whole tree exists, and Complete is called last so lookups waiting on the scope
    /// resolve only once every name is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        AddStyles();
        Content = BuildRoot(nameScope);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Order matters: when two styles here set the same property on the same control, the one added
    /// later wins. Each collapsed-sidebar variant therefore comes after the general style it
    /// overrides.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<DockPanel>().Class("sidebar-panel"))
        {
            Setters = { new Setter(WidthProperty, 236d) }
        });
        // Overrides the 236 width above while the sidebar carries "collapsed". This leaves a
        // 68-wide icon rail.
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<DockPanel>().Class("sidebar-panel"))
        {
            Setters = { new Setter(WidthProperty, 68d) }
        });
        // With labels hidden, the nav buttons are centred and lose their padding below, so the
        // icon stays in the middle of the 68 rail.
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<TextBlock>().Class("nav-label"))
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<Button>().Class("nav-item"))
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0))
            }
        });
        // Tooltips are only needed while labels are hidden, so they are turned off on nav items in
        // the expanded sidebar.
        Styles.Add(new Style(x => InExpandedSidebar(x).OfType<Button>().Class("nav-item"))
        {
            Setters = { new Setter(ToolTip.ServiceEnabledProperty, false) }
        });
        // Rail badges are hidden by default and shown only when collapsed. Inline badges are
        // hidden only when collapsed, so exactly one badge form is visible in each state.
        Styles.Add(new Style(x => x.OfType<Panel>().Class("nav-rail-badge"))
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<Panel>().Class("nav-rail-badge"))
        {
            Setters = { new Setter(IsVisibleProperty, true) }
        });
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<Panel>().Class("nav-inline-badge"))
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<Border>().Class("fleet-card"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(10, 4, 10, 8)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        // FindIcon is evaluated once, when this style is created. A geometry missing at that
        // moment leaves the chevron empty and is not picked up later.
        Styles.Add(new Style(x => x.OfType<Path>().Class("collapse-chevron"))
        {
            Setters = { new Setter(Path.DataProperty, FindIcon("Icon.ChevronsLeft")) }
        });
        Styles.Add(new Style(x => InCollapsedSidebar(x).OfType<Path>().Class("collapse-chevron"))
        {
            Setters = { new Setter(Path.DataProperty, FindIcon("Icon.ChevronsRight")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("nav-item").Class("search-result"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(0, 0, 0, 0)),
                new Setter(MinHeightProperty, 44d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // Targets the ContentPresenter inside the button template, because the template draws the
        // background there, not on the Button itself.
        Styles.Add(new Style(x => x.OfType<Button>().Class("nav-item").Class("search-result").Class("highlighted").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceElevated")) }
        });
        // Comes after the expanded-sidebar rule that disables tooltips, so locked items keep
        // theirs and can still say why they are locked.
        Styles.Add(new Style(x => InExpandedSidebar(x).OfType<Button>().Class("nav-item").Class("locked"))
        {
            Setters = { new Setter(ToolTip.ServiceEnabledProperty, true) }
        });
        // Default banner icon. The "trial" style further down replaces the geometry because it is
        // added later.
        Styles.Add(new Style(x => x.OfType<Border>().Class("license-banner").Descendant().OfType<Path>().Class("banner-icon"))
        {
            Setters = { new Setter(Path.DataProperty, FindIcon("Icon.AlertTriangle")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("license-banner").Class("danger"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Danger.SoftBg")) }
        });
        Styles.Add(new Style(x => InBanner(x, "danger").OfType<Path>().Class("banner-icon"))
        {
            Setters = { new Setter(Shape.StrokeProperty, new DynamicResourceExtension("Brush.Danger")) }
        });
        Styles.Add(new Style(x => InBanner(x, "danger").OfType<TextBlock>().Class("banner-text"))
        {
            Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("license-banner").Class("warning"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Warning.SoftBg")) }
        });
        Styles.Add(new Style(x => InBanner(x, "warning").OfType<Path>().Class("banner-icon"))
        {
            Setters = { new Setter(Shape.StrokeProperty, new DynamicResourceExtension("Brush.Warning")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("license-banner").Class("trial"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Primary.SoftBg")) }
        });
        // Swaps both the geometry and the stroke for trial banners, overriding the alert icon set
        // for every banner above.
        Styles.Add(new Style(x => InBanner(x, "trial").OfType<Path>().Class("banner-icon"))
        {
            Setters =
            {
                new Setter(Path.DataProperty, FindIcon("Icon.Licensing")),
                new Setter(Shape.StrokeProperty, new DynamicResourceExtension("Brush.Primary"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("nav-item").Class("menu-item"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(0, 0, 0, 0)),
                new Setter(MinHeightProperty, 36d)
            }
        });
    }

    /// <summary>
    /// x is null when a selector chain starts here. Descendant() makes the selector that follows
    /// match any control inside a sidebar Border carrying both classes.
    /// </summary>
    private static Selector InCollapsedSidebar(Selector? x) =>
        x.OfType<Border>().Class("sidebar").Class("collapsed").Descendant();

    /// <summary>
    /// Same scope as InCollapsedSidebar, but for a sidebar without "collapsed". The two helpers
    /// never match the same control at once.
    /// </summary>
    private static Selector InExpandedSidebar(Selector? x) =>
        x.OfType<Border>().Class("sidebar").Not(y => y.Class("collapsed")).Descendant();

    private static Selector InBanner(Selector? x, string state) =>
        x.OfType<Border>().Class("license-banner").Class(state).Descendant();

    private Control BuildRoot(INameScope nameScope)
    {
        // Rows are header (fixed 60), licence banner (Auto, so it takes no height while hidden)
        // and body (rest of the window).
        var root = new Grid { RowDefinitions = new RowDefinitions("60,Auto,*") };
        BindResource(root, Panel.BackgroundProperty, "Brush.Background");
        root.Children.Add(BuildHeader(nameScope));
        root.Children.Add(BuildLicenseBanner());
        root.Children.Add(BuildBody());
        return root;
    }

    private Control BuildHeader(INameScope nameScope)
    {
        var header = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "Brush.SurfaceSunken");
        BindResource(header, Border.BorderBrushProperty, "Brush.Border");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18, 0, 18, 0)
        };
        header.Child = grid;

        // The logo bitmap is loaded once, at build time, from the embedded asset. AssetLoader.Open
        // throws if that asset is not in the assembly.
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://VelriNor.Console.Views/Assets/Branding/prism-symbol.png"))),
            Width = 32,
            Height = 32
        };
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

        var subtitle = new TextBlock { Text = "CONTROL CONSOLE", FontSize = 9.5, LetterSpacing = 2 };
        BindResource(subtitle, TextBlock.ForegroundProperty, "Brush.TextSecondary");

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                logo,
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = "VELRINOR", FontWeight = FontWeight.Bold, FontSize = 14, LetterSpacing = 1.2 },
                        subtitle
                    }
                }
            }
        };
        Grid.SetColumn(brand, 0);
        grid.Children.Add(brand);
        grid.Children.Add(BuildSearch(nameScope));
        grid.Children.Add(BuildHeaderActions(nameScope));
        return header;
    }

    private Control BuildSearch(INameScope nameScope)
    {
        // Column 1 is the star column between brand and actions, so the box stretches with the
        // window up to 420 wide.
        var searchGrid = new Grid
        {
            MaxWidth = 420,
            Margin = new Thickness(24, 0, 24, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(searchGrid, 1);

        // The icon is drawn over the TextBox (ZIndex 1) and ignores hits, so clicks on it still
        // focus the box.
        var searchIcon = CreateIcon("Icon.Search", 16);
        searchIcon.Margin = new Thickness(12, 0, 0, 0);
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.IsHitTestVisible = false;
        searchIcon.ZIndex = 1;
        searchGrid.Children.Add(searchIcon);

        // Left padding 36 leaves room for the icon: 12 margin + 16 icon + 8 gap. The right side is
        // padded the same for symmetry.
        SearchBox = new TextBox
        {
            Name = "SearchBox",
            PlaceholderText = "Search computers (Ctrl+K)",
            Padding = new Thickness(36, 6, 36, 6)
        };
        nameScope.Register("SearchBox", SearchBox);
        SearchBox.Bind(TextBox.TextProperty, new Binding("Search.Query"));
        SearchBox.KeyDown += OnSearchKeyDown;
        searchGrid.Children.Add(SearchBox);

        var results = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SearchResultViewModel>((_, _) => BuildSearchResultItem())
        };
        results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Search.Results"));

        var searchStatus = new TextBlock { Margin = new Thickness(10, 8, 10, 8) };
        searchStatus.Classes.Add("caption");
        searchStatus.Bind(TextBlock.TextProperty, new Binding("Search.StatusText"));
        // The status line shows only while Search.StatusText is non-empty, so no empty gap sits
        // under the results.
        searchStatus.Bind(IsVisibleProperty, new Binding("Search.StatusText") { Converter = StringConverters.IsNotNullOrEmpty });

        var card = new Border
        {
            Padding = new Thickness(6, 6, 6, 6),
            Child = new StackPanel { Spacing = 2, Children = { results, searchStatus } }
        };
        card.Classes.Add("card");
        BindResource(card, Border.BackgroundProperty, "Brush.SurfaceElevated");
        // The dropdown card follows the search box's laid-out width, so it always lines up under
        // the box as the window resizes.
        card.Bind(WidthProperty, new Binding("Bounds.Width") { Source = SearchBox });

        // OverlayDismissEventPassThrough lets the click that closes the popup also reach the
        // control underneath. For example, a click on another header button closes the results and
        // triggers that button in one go.
        SearchPopup = new Popup
        {
            Name = "SearchPopup",
            PlacementTarget = SearchBox,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 6,
            IsLightDismissEnabled = true,
            OverlayDismissEventPassThrough = true,
            Child = card
        };
        nameScope.Register("SearchPopup", SearchPopup);
        // TwoWay so that light dismiss writes false back to Search.IsOpen. Otherwise the view
        // model would still think the popup is open.
        SearchPopup.Bind(Popup.IsOpenProperty, new Binding("Search.IsOpen") { Mode = BindingMode.TwoWay });
        searchGrid.Children.Add(SearchPopup);

        return searchGrid;
    }

    private Control BuildHeaderActions(INameScope nameScope)
    {
        var themeIcon = new Path { Width = 16, Height = 16 };
        themeIcon.Classes.Add("icon");
        themeIcon.Bind(Path.DataProperty, new Binding("IsDarkTheme") { Converter = BoolToThemeIconConverter.Instance });
        BindResource(themeIcon, Shape.StrokeProperty, "Brush.TextSecondary");
        var themeButton = new Button { Content = themeIcon };
        themeButton.Classes.Add("icon-button");
        themeButton.Bind(Button.CommandProperty, new Binding("ToggleThemeCommand"));
        ToolTip.SetTip(themeButton, "Toggle light/dark theme");

        var unreadText = new TextBlock();
        unreadText.Bind(TextBlock.TextProperty, new Binding("Chat.UnreadCount"));
        unreadText.Classes.Add("unread-badge-text");
        // Negative top and right margins push the badge 8 and 10 units past the icon's top-right
        // corner, so it overlaps the corner instead of shrinking the icon.
        var unreadBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -8, -10, 0),
            Child = unreadText
        };
        unreadBadge.Classes.Add("unread-badge");
        unreadBadge.Bind(IsVisibleProperty, new Binding("Chat.UnreadCount") { Converter = CountToVisibleConverter.Instance });
        var chatButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Panel { Children = { CreateIcon("Icon.Chat", 16), unreadBadge } }
        };
        chatButton.Classes.Add("icon-button");
        chatButton.Bind(Button.CommandProperty, new Binding("OpenChatCommand"));
        ToolTip.SetTip(chatButton, "Chat & Calls");

        var settingsButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateIcon("Icon.Settings", 16)
        };
        settingsButton.Classes.Add("icon-button");
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));
        ToolTip.SetTip(settingsButton, "Settings");

        var userName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(12, 6, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        userName.Bind(TextBlock.TextProperty, new Binding("UserDisplayName"));

        var userEmail = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 4),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        userEmail.Classes.Add("caption");
        userEmail.Bind(TextBlock.TextProperty, new Binding("UserEmail"));
        userEmail.Bind(IsVisibleProperty, new Binding("UserEmail") { Converter = StringConverters.IsNotNullOrEmpty });

        var accountMenu = new StackPanel
        {
            Width = 240,
            Spacing = 2,
            Children =
            {
                userName,
                userEmail,
                new Separator { Margin = new Thickness(0, 4, 0, 4) },
                CreateMenuItem("OpenSettingsCommand", "Icon.Settings", "Account settings"),
                CreateMenuItem("OpenHelpCommand", "Icon.Support", "Help & Support"),
                CreateMenuItem("SignOutCommand", "Icon.Logout", "Sign out")
            }
        };

        // Every account menu entry built by CreateMenuItem hides this flyout on click, since
        // pressing a button inside a flyout does not close it.
        ProfileButton = new Button
        {
            Name = "ProfileButton",
            VerticalAlignment = VerticalAlignment.Center,
            Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = accountMenu },
            Content = CreateIcon("Icon.UserCircle", 16)
        };
        nameScope.Register("ProfileButton", ProfileButton);
        ProfileButton.Classes.Add("icon-button");
        ToolTip.SetTip(ProfileButton, "Account");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { themeButton, chatButton, settingsButton, ProfileButton }
        };
        Grid.SetColumn(actions, 2);
        return actions;
    }

    /// <summary>
    /// The command path is resolved against the inherited DataContext, the same object the rest of
    /// the shell binds to.
    /// </summary>
    private Button CreateMenuItem(string commandPath, string iconKey, string text)
    {
        var icon = new Path
        {
            Width = 15,
            Height = 15,
            Data = FindIcon(iconKey),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Classes.Add("icon");
        // The stroke follows the enclosing Button's Foreground, so the icon changes colour with
        // the button's hover and pressed states.
        icon.Bind(Shape.StrokeProperty, ParentButtonForeground());

        var item = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    icon,
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        item.Classes.Add("nav-item");
        item.Classes.Add("menu-item");
        item.Bind(Button.CommandProperty, new Binding(commandPath));
        item.Click += OnProfileMenuClicked;
        return item;
    }

    /// <summary>
    /// The banner's look is driven only by classes. "danger", "warning" and "trial" each follow
    /// their own flag, and the matching styles in AddStyles pick background, icon and stroke.
    /// </summary>
    private Control BuildLicenseBanner()
    {
        var banner = new Border
        {
            Padding = new Thickness(18, 8, 18, 8),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(banner, 1);
        BindResource(banner, Border.BorderBrushProperty, "Brush.Border");
        banner.Bind(IsVisibleProperty, new Binding("IsLicenseBannerVisible"));
        banner.Classes.Add("license-banner");
        banner.BindClass("danger", new Binding("IsLicenseExpired"), null!);
        banner.BindClass("warning", new Binding("IsLicenseExpiring"), null!);
        banner.BindClass("trial", new Binding("IsTrial"), null!);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        banner.Child = grid;

        var bannerIcon = new Path
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(bannerIcon, 0);
        bannerIcon.Classes.Add("icon");
        bannerIcon.Classes.Add("banner-icon");
        grid.Children.Add(bannerIcon);

        var bannerText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        bannerText.Classes.Add("banner-text");
        bannerText.Bind(TextBlock.TextProperty, new Binding("LicenseBannerText"));

        var buyLink = CreateCommandButton("link", "Buy license", "BuyLicenseCommand");
        ToolTip.SetTip(buyLink, "Open the VelriNor page on products.example");
        buyLink.VerticalAlignment = VerticalAlignment.Center;

        var licensingLink = CreateCommandButton("link", "View licensing", "ViewLicensingCommand");
        licensingLink.VerticalAlignment = VerticalAlignment.Center;

        var trialLinks = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { CreateSeparatorDot(), buyLink, CreateSeparatorDot(), licensingLink }
        };
        // Trial links and the sales contact are mutually exclusive: one binds to IsTrial and the
        // other to its negation.
        trialLinks.Bind(IsVisibleProperty, new Binding("IsTrial"));

        var contactLink = new Button { VerticalAlignment = VerticalAlignment.Center };
        contactLink.Classes.Add("link");
        contactLink.Bind(ContentControl.ContentProperty, new Binding("SalesContact"));
        contactLink.Bind(Button.CommandProperty, new Binding("ContactSalesCommand"));
        contactLink.Bind(IsVisibleProperty, new Binding("!IsTrial"));

        var messagePanel = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { bannerText, trialLinks, contactLink }
        };
        Grid.SetColumn(messagePanel, 1);
        grid.Children.Add(messagePanel);

        // Apply and Renew share column 2 and are told apart only by visibility. Both open the
        // licensing view.
        var applyButton = CreateCommandButton("danger-solid", "Apply license", "ViewLicensingCommand");
        Grid.SetColumn(applyButton, 2);
        applyButton.VerticalAlignment = VerticalAlignment.Center;
        applyButton.Margin = new Thickness(12, 0, 0, 0);
        applyButton.Bind(IsVisibleProperty, new Binding("IsLicenseExpired"));
        grid.Children.Add(applyButton);

        var renewButton = CreateCommandButton("secondary", "Renew", "ViewLicensingCommand");
        Grid.SetColumn(renewButton, 2);
        renewButton.VerticalAlignment = VerticalAlignment.Center;
        renewButton.Margin = new Thickness(12, 0, 0, 0);
        renewButton.Bind(IsVisibleProperty, new Binding("IsLicenseExpiring"));
        grid.Children.Add(renewButton);

        return banner;
    }

    private static TextBlock CreateSeparatorDot()
    {
        var dot = new TextBlock { Text = "·", VerticalAlignment = VerticalAlignment.Center };
        dot.Classes.Add("caption");
        return dot;
    }

    private Control BuildBody()
    {
        // Column 0 is the sidebar, sized by its styled width (236 or 68). Column 1 holds the page
        // and the overlays stacked on it.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetRow(body, 2);

        // Children added later draw on top. In order: page, no-permission notice, toasts, then the
        // upgrade dialog, which covers everything in the body.
        body.Children.Add(BuildSidebar());

        var page = new ContentControl();
        Grid.SetColumn(page, 1);
        page.Bind(ContentControl.ContentProperty, new Binding("CurrentPage"));
        body.Children.Add(page);

        var lockIcon = CreateIcon("Icon.Lock", 28);
        lockIcon.HorizontalAlignment = HorizontalAlignment.Center;

        var deniedTitle = new TextBlock
        {
            Text = "You don't have permission to view this",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        deniedTitle.Classes.Add("subtitle");

        var deniedHint = new TextBlock
        {
            Text = "Ask an administrator to grant the permission for your role.",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        deniedHint.Classes.Add("caption");

        var accessDenied = new Border
        {
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8,
                Children = { lockIcon, deniedTitle, deniedHint }
            }
        };
        Grid.SetColumn(accessDenied, 1);
        // The opaque background hides the locked page underneath instead of only drawing text over
        // it.
        BindResource(accessDenied, Border.BackgroundProperty, "Brush.Background");
        // The fallback keeps the notice hidden while CurrentPage is null or has no IsLocked to
        // read.
        accessDenied.Bind(IsVisibleProperty, new Binding("CurrentPage.IsLocked") { FallbackValue = false });
        body.Children.Add(accessDenied);

        var toasts = new ItemsControl
        {
            Width = 340,
            Margin = new Thickness(0, 0, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildToastPanel()),
            ItemTemplate = new FuncDataTemplate<MessageToastViewModel>((_, _) => BuildToastItem())
        };
        Grid.SetColumn(toasts, 1);
        toasts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Toasts.Items"));
        body.Children.Add(toasts);

        body.Children.Add(BuildUpgradeDialog());
        return body;
    }

    private Control BuildSidebar()
    {
        var chevron = new Path { Width = 16, Height = 16 };
        chevron.Classes.Add("icon");
        chevron.Classes.Add("collapse-chevron");
        chevron.Bind(Shape.StrokeProperty, ParentButtonForeground());

        var collapseLabel = new TextBlock { Text = "Collapse" };
        collapseLabel.Classes.Add("nav-label");

        var collapseButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { chevron, collapseLabel }
            }
        };
        // DockPanel docks in child order. The collapse button is docked to the bottom first, so it
        // sits lowest with the fleet card above it. The last child, the scroll viewer, fills the
        // rest.
        DockPanel.SetDock(collapseButton, Dock.Bottom);
        collapseButton.Classes.Add("nav-item");
        collapseButton.Bind(Button.CommandProperty, new Binding("ToggleSidebarCommand"));
        // The tooltip text comes from the view model, so it can differ between the collapsed and
        // expanded states.
        collapseButton.Bind(ToolTip.TipProperty, new Binding("CollapseToolTip"));

        var fleetDot = new StatusDot { VerticalAlignment = VerticalAlignment.Center };
        fleetDot.Bind(StatusDot.StatusProperty, new Binding("IsFleetOnline") { Converter = BoolToFleetStatusConverter.Instance });

        var fleetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        fleetText.Classes.Add("caption");
        fleetText.Classes.Add("nav-label");
        fleetText.Bind(TextBlock.TextProperty, new Binding("FleetSummary"));

        var fleetCard = new Border
        {
            Margin = new Thickness(12, 4, 12, 8),
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(8, 8, 8, 8),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { fleetDot, fleetText }
            }
        };
        DockPanel.SetDock(fleetCard, Dock.Bottom);
        fleetCard.Classes.Add("fleet-card");
        BindResource(fleetCard, Border.BackgroundProperty, "Brush.SurfaceElevated");
        fleetCard.Bind(ToolTip.TipProperty, new Binding("FleetSummary"));

        var navItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NavItemViewModel>((_, _) => BuildNavItem())
        };
        navItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("NavItems"));

        var panel = new DockPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                collapseButton,
                fleetCard,
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = navItems
                }
            }
        };
        panel.Classes.Add("sidebar-panel");

        var sidebar = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = panel
        };
        Grid.SetColumn(sidebar, 0);
        sidebar.Classes.Add("sidebar");
        // The "collapsed" class here is what every InCollapsedSidebar and InExpandedSidebar style
        // keys on.
        sidebar.BindClass("collapsed", new Binding("IsSidebarCollapsed"), null!);
        BindResource(sidebar, Border.BackgroundProperty, "Brush.SurfaceSunken");
        BindResource(sidebar, Border.BorderBrushProperty, "Brush.Border");
        return sidebar;
    }

    private Control BuildUpgradeDialog()
    {
        var lockIcon = new Path
        {
            Width = 20,
            Height = 20,
            Data = FindIcon("Icon.Lock"),
            VerticalAlignment = VerticalAlignment.Center
        };
        lockIcon.Classes.Add("icon");
        BindResource(lockIcon, Shape.StrokeProperty, "Brush.Primary");

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("subtitle");
        title.Bind(TextBlock.TextProperty, new Binding("UpgradeDialogTitle"));

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("UpgradeDialogMessage"));

        var featuresHeader = new TextBlock { Text = "THIS EDITION ADDS" };
        featuresHeader.Classes.Add("overline");

        var featureList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildFeatureItem())
        };
        featureList.Bind(ItemsControl.ItemsSourceProperty, new Binding("UpgradeFeatures"));

        var features = new StackPanel { Spacing = 6, Children = { featuresHeader, featureList } };
        // The "adds" section is shown or hidden from the count of UpgradeFeatures.
        features.Bind(IsVisibleProperty, new Binding("UpgradeFeatures.Count") { Converter = CountToVisibleConverter.Instance });

        var contactButton = CreateCommandButton("secondary", "Contact sales", "ContactSalesCommand");
        contactButton.Bind(ToolTip.TipProperty, new Binding("SalesContact"));

        var card = new Border
        {
            Width = 440,
            Padding = new Thickness(24, 24, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children = { lockIcon, title }
                    },
                    message,
                    features,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children =
                        {
                            CreateCommandButton("ghost", "Close", "CloseUpgradeDialogCommand"),
                            contactButton,
                            CreateCommandButton("secondary", "Buy license", "BuyLicenseCommand"),
                            CreateCommandButton("primary", "View licensing", "ViewLicensingCommand")
                        }
                    }
                }
            }
        };
        card.Classes.Add("card");
        BindResource(card, Border.BackgroundProperty, "Brush.SurfaceElevated");

        // The scrim spans both body columns, so it dims the sidebar as well as the page. Header
        // and banner sit in other root rows and stay uncovered.
        var scrim = new Border { Child = card };
        Grid.SetColumn(scrim, 0);
        Grid.SetColumnSpan(scrim, 2);
        BindResource(scrim, Border.BackgroundProperty, "Brush.Scrim");
        scrim.Bind(IsVisibleProperty, new Binding("IsUpgradeDialogOpen"));
        return scrim;
    }

    private static Button CreateCommandButton(string styleClass, string text, string commandPath)
    {
        var button = new Button { Content = text };
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Icons built here use the secondary text brush. Callers that need another colour rebind
    /// Stroke or build the Path themselves.
    /// </summary>
    private static Path CreateIcon(string key, double size)
    {
        var icon = new Path { Width = size, Height = size, Data = FindIcon(key) };
        icon.Classes.Add("icon");
        BindResource(icon, Shape.StrokeProperty, "Brush.TextSecondary");
        return icon;
    }

    /// <summary>
    /// Returns null when there is no current Application or the key is missing or not a Geometry.
    /// The Path then draws nothing.
    /// </summary>
    private static Geometry? FindIcon(string key) =>
        Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// Resolved at runtime by walking up to the nearest Button ancestor. Outside a Button, the
    /// binding finds no source and Stroke stays at its default.
    /// </summary>
    private static Binding ParentButtonForeground() => new("Foreground")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
    };

    /// <summary>
    /// Binds through the resource observable, so a theme switch that replaces the brush under the
    /// same key updates the control without rebuilding it.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
    /// <summary>
    /// One search result (ported from the XAML compiler's output for it, MainShellView.cs): the status
    /// dot beside the computer's name over its category caption; the highlighted class follows the
    /// keyboard highlight.
    /// </summary>
    private static Control BuildSearchResultItem()
    {
        var button = new Button();
        button.Classes.Add("nav-item");
        button.Classes.Add("search-result");
        button.BindClass("highlighted", new Binding("IsHighlighted"), null!);
        button.Bind(Button.CommandProperty, new Binding("Command"));

        // The Auto column takes only the dot's width and the star column the rest, so both texts
        // trim with an ellipsis instead of overflowing.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        button.Content = grid;

        var statusDot = new StatusDot { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        statusDot.Bind(StatusDot.StatusProperty, new Binding("Status") { Converter = StatusStringToComputerStatusConverter.Instance });
        grid.Children.Add(statusDot);

        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "Brush.TextPrimary");

        var categoryText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        categoryText.Classes.Add("caption");
        categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));

        var itemPanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nameText, categoryText }
        };
        Grid.SetColumn(itemPanel, 1);
        grid.Children.Add(itemPanel);
        return button;
    }

    /// <summary>
    /// A sidebar entry: icon, label, unread badge (inline beside the label, or on the icon in the
    /// collapsed rail) and a lock for an entry the role or the licence does not open.
    /// </summary>
    private static Control BuildNavItem()
    {
        var icon = new Path { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        icon.Classes.Add("icon");
        icon.Bind(Path.DataProperty, new Binding("IconKey") { Converter = StringKeyToResourceConverter.Instance });
        icon.Bind(Shape.StrokeProperty, ParentButtonForeground());

        var railBadge = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -8, 0),
            Children = { BuildNavBadge() }
        };
        railBadge.Classes.Add("nav-rail-badge");

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        label.Classes.Add("nav-label");
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(label, 1);

        var lockIcon = new Path { Width = 13, Height = 13, Data = FindIcon("Icon.Lock"), VerticalAlignment = VerticalAlignment.Center };
        lockIcon.Classes.Add("icon");
        lockIcon.Bind(Shape.StrokeProperty, ParentButtonForeground());
        lockIcon.Bind(IsVisibleProperty, new Binding("IsLocked"));

        var inlineBadge = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { BuildNavBadge(), lockIcon } } }
        };
        inlineBadge.Classes.Add("nav-inline-badge");
        Grid.SetColumn(inlineBadge, 2);

        var button = new Button
        {
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { new Panel { Children = { icon, railBadge } }, label, inlineBadge }
            }
        };
        button.Classes.Add("nav-item");
        button.BindClass("active", new Binding("IsActive"), null!);
        button.BindClass("locked", new Binding("IsLocked"), null!);
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        return button;
    }

    private static Border BuildNavBadge()
    {
        var text = new TextBlock();
        text.Classes.Add("unread-badge-text");
        text.Bind(TextBlock.TextProperty, new Binding("BadgeCount"));
        var badge = new Border { Child = text };
        badge.Classes.Add("unread-badge");
        badge.Bind(IsVisibleProperty, new Binding("HasBadge"));
        return badge;
    }

    /// <summary>The toasts stack upwards from the page's bottom-right corner.</summary>
    private static Panel BuildToastPanel() => new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Bottom };

    /// <summary>
    /// A chat toast (the card MainShellView.axaml held): chat glyph and title, the message in up to
    /// three lines, then Dismiss and Open chat.
    /// </summary>
    private static Control BuildToastItem()
    {
        var chatIcon = new Path { Width = 16, Height = 16, Data = FindIcon("Icon.Chat"), VerticalAlignment = VerticalAlignment.Center };
        chatIcon.Classes.Add("icon");
        BindResource(chatIcon, Shape.StrokeProperty, "Brush.Primary");

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis };
        body.Classes.Add("caption");
        body.Bind(TextBlock.TextProperty, new Binding("Body"));

        var card = new Border
        {
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { chatIcon, title } },
                    body,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children =
                        {
                            CreateCommandButton("ghost", "Dismiss", "DismissCommand"),
                            CreateCommandButton("primary", "Open chat", "OpenCommand")
                        }
                    }
                }
            }
        };
        card.Classes.Add("card");
        BindResource(card, Border.BackgroundProperty, "Brush.SurfaceElevated");
        return card;
    }

    /// <summary>One feature the upgrade adds: a success check beside its name (MainShellView.axaml's CheckedItemTemplate).</summary>
    private static Control BuildFeatureItem()
    {
        var check = new Path { Width = 14, Height = 14, Data = FindIcon("Icon.CircleCheck"), VerticalAlignment = VerticalAlignment.Center };
        check.Classes.Add("icon");
        BindResource(check, Shape.StrokeProperty, "Brush.Success");
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding("."));
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 2), Children = { check, text } };
    }
}
