/*
 * Builds the computers page's visual tree in code, without markup, and wires every control to its
 * data context by binding paths. A header, a refusal line and a bulk bar sit over a body whose
 * left column shows either a read-only data grid or a wrapping panel of thumbnail cards, chosen by
 * IsGridView, and whose right column is a detail pane. The detail subtree rebinds its DataContext
 * to Detail, so its paths resolve against that object rather than the page. Four controls are kept
 * in fields and registered by name in the scope InitializeComponent passes down, and event
 * handlers are attached as the controls are built. InitializeComponent attaches and completes that
 * scope only after every builder has registered into it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;
using VelriNor.Console.Views.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace VelriNor.Console.Views.Pages;

public partial class ComputersView : UserControl
{
    /// <summary>
    /// Assigned by BuildHeader during InitializeComponent; the null! suppression means it holds
    /// null until then. It starts hidden and empty, so whatever shows a setup status must set both
    /// its text and IsVisible.
    /// </summary>
    internal TextBlock SetupStatus = null!;
    internal Button AddComputerButton = null!;
    /// <summary>
    /// Assigned by BuildThumbnailGrid along with ThumbnailItems; its ScrollChanged handler is
    /// attached there.
    /// </summary>
    internal ScrollViewer ThumbnailScroll = null!;
    internal ItemsControl ThumbnailItems = null!;

    /// <summary>
    /// Builds the whole tree in code. Header, refusal line and bulk bar take their own height and the body gets
    /// the rest. Body columns are 2*,16,3*: at 1016 px wide, the 16 px gutter leaves 1000, split
    /// 400 for the list or grid and 600 for the detail pane. Names must be registered before the
    /// scope is completed.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(28, 24)
        };
        Content = root;

        root.Children.Add(BuildHeader(nameScope));

        // The server's refusal of the list, in the danger colour; hidden while there is none.
        var error = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        error.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.Danger"));
        error.Bind(IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        Grid.SetRow(error, 1);
        root.Children.Add(error);

        var bulkActionBar = new BulkActionBar();
        Grid.SetRow(bulkActionBar, 2);
        bulkActionBar.Bind(DataContextProperty, new Binding("BulkActions"));
        root.Children.Add(bulkActionBar);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,16,3*") };
        Grid.SetRow(body, 3);
        body.Children.Add(BuildComputerList());
        body.Children.Add(BuildThumbnailGrid(nameScope));
        body.Children.Add(BuildDetailPane());
        root.Children.Add(body);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The header is a two-column grid, "*,Auto": the title block takes whatever width the action
    /// buttons, sized to their content, leave over.
    /// </summary>
    private Grid BuildHeader(NameScope nameScope)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 20)
        };

        var countText = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        // Formats the collection's count into the caption, for example 12 items gives "12
        // managed".
        countText.Bind(TextBlock.TextProperty, new Binding("Computers.Count") { StringFormat = "{0} managed" });

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Classes = { "title" }, Text = "Computers", VerticalAlignment = VerticalAlignment.Center },
                countText
            }
        };
        Grid.SetColumn(titlePanel, 0);
        header.Children.Add(titlePanel);

        // MaxWidth 360 with wrapping makes a long status grow downward instead of pushing the
        // buttons out of the header.
        SetupStatus = new TextBlock
        {
            Name = "SetupStatus",
            Classes = { "caption" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            MaxWidth = 360,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        nameScope.Register("SetupStatus", SetupStatus);

        // The `as Geometry` cast leaves Data null when the resource is missing or of another type,
        // so the icon draws nothing instead of throwing.
        var downloadIcon = new Path
        {
            Classes = { "icon" },
            Width = 15,
            Height = 15,
            Data = FindAppResource("Icon.Download") as Geometry
        };
        // Bound to a resource observable rather than set once, so the stroke follows the
        // application's Brush.TextOnPrimary if the resource changes later.
        downloadIcon.Bind(Shape.StrokeProperty, downloadIcon.GetResourceObservable("Brush.TextOnPrimary"));

        AddComputerButton = new Button
        {
            Name = "AddComputerButton",
            Classes = { "primary" },
            Margin = new Thickness(0, 0, 12, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    downloadIcon,
                    new TextBlock { Text = "Add computer", VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        // Registered under the same name it is given, so a lookup by "AddComputerButton" in this
        // view's scope finds this instance.
        nameScope.Register("AddComputerButton", AddComputerButton);
        AddComputerButton.Click += OnAddComputerClicked;
        ToolTip.SetTip(AddComputerButton, "Download the agent setup to install on another computer");

        var gridToggle = new ToggleButton { Classes = { "chip" }, Content = "Grid" };
        // Each chip shows the mode through IsChecked and changes it through its command. Grid is
        // checked when IsGridView is true.
        gridToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsGridView"));
        gridToggle.Bind(Button.CommandProperty, new Binding("ShowGridCommand"));

        var listToggle = new ToggleButton { Classes = { "chip" }, Content = "List" };
        // The "!" path negates IsGridView, so exactly one of the two chips shows as checked for
        // any value of the flag.
        listToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("!IsGridView"));
        listToggle.Bind(Button.CommandProperty, new Binding("ShowListCommand"));

        // Gaps add up from margins and spacing: the status text keeps 10 plus 4, or 14 px before
        // the button, the button keeps 12 plus 4, or 16 px before the Grid chip, and the two chips
        // sit 4 px apart.
        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { SetupStatus, AddComputerButton, gridToggle, listToggle }
        };
        Grid.SetColumn(actionsPanel, 1);
        header.Children.Add(actionsPanel);

        return header;
    }

    private Border BuildComputerList()
    {
        // Read-only, with columns declared by hand. The selected row is bound to SelectedComputer,
        // which the detail pane's empty state watches.
        var computersGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };
        computersGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Computers"));
        computersGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedComputer"));

        // The fixed columns add up to 44 + 110 + 160 + 130 + 140 = 584 px. OS is the only star
        // column, so it alone takes up any width beyond that. The two template columns ignore the
        // item and scope passed in; their controls bind by path to the row's ComputerRowViewModel.
        computersGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(44),
            CellTemplate = new FuncDataTemplate<ComputerRowViewModel>((_, _) => CreateSelectionCell())
        });
        computersGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "STATUS",
            Width = new DataGridLength(110),
            CellTemplate = new FuncDataTemplate<ComputerRowViewModel>((_, _) => CreateStatusCell())
        });
        computersGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "HOSTNAME",
            Binding = new Binding("Hostname"),
            Width = new DataGridLength(160),
            FontWeight = FontWeight.SemiBold
        });
        computersGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "OS",
            Binding = new Binding("OperatingSystem"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        computersGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "IP ADDRESS",
            Binding = new Binding("IpAddress"),
            Width = new DataGridLength(130),
            CellStyleClasses = { "mono" }
        });
        computersGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "LAST SEEN",
            Binding = new Binding("LastSeen"),
            Width = new DataGridLength(140),
            CellStyleClasses = { "mono", "muted" }
        });

        // Zero padding puts the grid against the card's edge, and clipping keeps its content from
        // painting outside the card.
        var listCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            Child = computersGrid
        };
        Grid.SetColumn(listCard, 0);
        // The list card and the thumbnail card both sit in body column 0. They bind to opposite
        // values of IsGridView, so only one shows at a time.
        listCard.Bind(IsVisibleProperty, new Binding("!IsGridView"));
        return listCard;
    }

    private Border BuildThumbnailGrid(NameScope nameScope)
    {
        // The panel template swaps the default stack for a WrapPanel, so cards flow left to right
        // and start a new row when the column's width runs out.
        ThumbnailItems = new ItemsControl
        {
            Name = "ThumbnailItems",
            ItemsPanel = new FuncTemplate<Panel?>(CreateThumbnailPanel),
            ItemTemplate = new FuncDataTemplate<ThumbnailCardViewModel>((_, _) => CreateThumbnailCard())
        };
        nameScope.Register("ThumbnailItems", ThumbnailItems);
        ThumbnailItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Thumbnails"));
        // This handler runs after every layout pass of the item host, and the ScrollChanged
        // handler below runs on every scroll of the viewer around it.
        ThumbnailItems.LayoutUpdated += OnThumbnailLayoutUpdated;

        ThumbnailScroll = new ScrollViewer { Name = "ThumbnailScroll", Content = ThumbnailItems };
        nameScope.Register("ThumbnailScroll", ThumbnailScroll);
        ThumbnailScroll.ScrollChanged += OnThumbnailScrollChanged;

        var thumbnailCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(8),
            Child = ThumbnailScroll
        };
        Grid.SetColumn(thumbnailCard, 0);
        thumbnailCard.Bind(IsVisibleProperty, new Binding("IsGridView"));
        return thumbnailCard;
    }

    /// <summary>
    /// The four children are stacked in a single grid cell, and their own visibility bindings
    /// decide what shows. With SelectedComputer set but Detail still null, only the loading text
    /// can show, and only while IsLoadingDetail is true.
    /// </summary>
    private Border BuildDetailPane()
    {
        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            Width = 240,
            Children =
            {
                new Border
                {
                    // The icon comes from application resources through FindAppResource, so it is
                    // null and draws nothing if the key is missing.
                    Classes = { "empty-icon" },
                    Child = new Path { Classes = { "icon" }, Data = FindAppResource("Icon.Computers") as Geometry }
                },
                new TextBlock
                {
                    Classes = { "section" },
                    Text = "Select a computer",
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    Text = "Choose a machine on the left to see its live status, hardware and installed software.",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };
        // The empty state follows SelectedComputer, while the Connect button and the detail follow
        // Detail.
        emptyState.Bind(IsVisibleProperty, new Binding("SelectedComputer") { Converter = ObjectConverters.IsNull });

        var loadingText = new TextBlock
        {
            Classes = { "caption" },
            Text = "Loading…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loadingText.Bind(IsVisibleProperty, new Binding("IsLoadingDetail"));

        var connectIcon = new Path
        {
            Classes = { "icon" },
            Width = 15,
            Height = 15,
            Data = FindAppResource("Icon.RemoteSessions") as Geometry
        };
        // The stroke follows the Foreground of the enclosing Button through its states and style
        // classes, unlike the download icon, which tracks a fixed brush resource.
        connectIcon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });

        var connectButton = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(18),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    connectIcon,
                    new TextBlock { Text = "Connect", VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        // The command resolves against the page's data context, because this button sits outside
        // the subtree rebound to Detail.
        connectButton.Bind(Button.CommandProperty, new Binding("ConnectCommand"));
        connectButton.Bind(IsVisibleProperty, new Binding("Detail") { Converter = ObjectConverters.IsNotNull });

        // The border shares the pane's data context, so "Detail" here names the detail object.
        // BuildDetail then rebinds its own root to that object.
        var detailBorder = new Border { Child = BuildDetail() };
        detailBorder.Bind(IsVisibleProperty, new Binding("Detail") { Converter = ObjectConverters.IsNotNull });

        var pane = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Child = new Grid { Children = { emptyState, loadingText, connectButton, detailBorder } }
        };
        Grid.SetColumn(pane, 2);
        return pane;
    }

    /// <summary>
    /// Every path used from here down, including Hostname, Status, Disks and Software, resolves
    /// against the Detail object because of the DataContext binding at the end.
    /// </summary>
    private DockPanel BuildDetail()
    {
        var hostnameTitle = new TextBlock { Classes = { "title" }, VerticalAlignment = VerticalAlignment.Center };
        hostnameTitle.Bind(TextBlock.TextProperty, new Binding("Hostname"));

        var statusDot = new StatusDot { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        // The same Status string is bound three times: converted to a status for the dot, shown as
        // text, and converted to a brush for the text colour.
        statusDot.Bind(StatusDot.StatusProperty, new Binding("Status") { Converter = StatusStringToComputerStatusConverter.Instance });

        var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        // Read once while the tree is built, not bound. If the resource is missing or is not a
        // double, the text keeps its default size.
        if (FindAppResource("FontSize.Caption") is double captionSize)
            statusText.FontSize = captionSize;
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("Status") { Converter = StatusStringToBrushConverter.Instance });

        var osCaption = new TextBlock { Classes = { "caption" } };
        osCaption.Bind(TextBlock.TextProperty, new Binding("OperatingSystem"));

        var summary = new StackPanel
        {
            Margin = new Thickness(18, 18, 18, 0),
            Spacing = 6,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        hostnameTitle,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { statusDot, statusText }
                        }
                    }
                },
                osCaption
            }
        };
        // Docked to the top. The tab control, as the DockPanel's last child, fills the remaining
        // height.
        DockPanel.SetDock(summary, Dock.Top);

        // All three tab bodies are built up front and bound once. Switching tabs only changes
        // which one shows.
        var tabs = new TabControl { Margin = new Thickness(10, 8, 10, 10) };
        tabs.Items.Add(new TabItem { Header = "Overview", Content = BuildOverviewTab() });
        tabs.Items.Add(new TabItem { Header = "Hardware", Content = BuildHardwareTab() });
        tabs.Items.Add(new TabItem { Header = "Software", Content = BuildSoftwareTab() });

        var detail = new DockPanel { Children = { summary, tabs } };
        detail.Bind(DataContextProperty, new Binding("Detail"));
        return detail;
    }

    private static Grid BuildOverviewTab()
    {
        // A 150 px label column with values in the rest of the width, and one auto-height row per
        // field.
        var overview = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Thickness(8, 12)
        };
        // A 12 px top margin on rows 1 to 3, and none on row 0, puts the spacing only between
        // rows. Label and value get the same margin so they stay level.
        var rowMargin = new Thickness(0, 12, 0, 0);

        overview.Children.Add(OverviewLabel("HOSTNAME", 0, default));
        var hostname = OverviewValue("Hostname", 0, default);
        // Each value gets its own styling after it is created: bold hostname, monospaced IP and
        // version, and a wrapping OS name.
        hostname.FontWeight = FontWeight.SemiBold;
        overview.Children.Add(hostname);

        overview.Children.Add(OverviewLabel("IP ADDRESS", 1, rowMargin));
        var ipAddress = OverviewValue("IpAddress", 1, rowMargin);
        ipAddress.Classes.Add("mono");
        overview.Children.Add(ipAddress);

        overview.Children.Add(OverviewLabel("OPERATING SYSTEM", 2, rowMargin));
        var operatingSystem = OverviewValue("OperatingSystem", 2, rowMargin);
        operatingSystem.TextWrapping = TextWrapping.Wrap;
        overview.Children.Add(operatingSystem);

        overview.Children.Add(OverviewLabel("AGENT VERSION", 3, rowMargin));
        var agentVersion = OverviewValue("AgentVersion", 3, rowMargin);
        agentVersion.Classes.Add("mono");
        overview.Children.Add(agentVersion);

        return overview;
    }

    /// <summary>
    /// Places a fixed caption in column 0 of the given row.
    /// </summary>
    private static TextBlock OverviewLabel(string text, int row, Thickness margin)
    {
        var label = new TextBlock
        {
            Classes = { "overline" },
            Text = text,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        return label;
    }

    /// <summary>
    /// Places a bound value in column 1 of the given row. Callers add classes or wrapping
    /// afterwards.
    /// </summary>
    private static TextBlock OverviewValue(string path, int row, Thickness margin)
    {
        var value = new TextBlock { Margin = margin };
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding(path));
        return value;
    }

    private ScrollViewer BuildHardwareTab()
    {
        // Cards fill the 2×2 grid in order: CPU and CORES on top, RAM and GPU below. A right
        // margin of 8 on the left column and a bottom margin of 8 on the top row leave one 8 px
        // gutter each way, with no margin on the outer edges.
        var cards = new UniformGrid
        {
            Columns = 2,
            Rows = 2,
            Children =
            {
                HardwareCard("CPU", "Cpu", new Thickness(0, 0, 8, 8), mono: false, wrap: true),
                HardwareCard("CORES", "Cores", new Thickness(0, 0, 0, 8), mono: true, wrap: false),
                HardwareCard("RAM", "Ram", new Thickness(0, 0, 8, 0), mono: true, wrap: false),
                HardwareCard("GPU", "Gpu", default, mono: false, wrap: true)
            }
        };

        // One CreateDiskRow instance is made for each item of the Detail object's Disks
        // collection.
        var disks = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DiskRowViewModel>((_, _) => CreateDiskRow())
        };
        disks.Bind(ItemsControl.ItemsSourceProperty, new Binding("Disks"));

        return new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(8, 12),
                Children =
                {
                    cards,
                    new TextBlock { Classes = { "section" }, Text = "Disks" },
                    disks
                }
            }
        };
    }

    /// <summary>
    /// mono adds the monospaced class for numeric values, and wrap lets long CPU or GPU names break
    /// onto more lines instead of being cut off.
    /// </summary>
    private static Border HardwareCard(string label, string path, Thickness margin, bool mono, bool wrap)
    {
        var value = new TextBlock { FontWeight = FontWeight.Medium };
        if (mono)
            value.Classes.Add("mono");
        if (wrap)
            value.TextWrapping = TextWrapping.Wrap;
        value.Bind(TextBlock.TextProperty, new Binding(path));

        return new Border
        {
            Classes = { "card-row" },
            Margin = margin,
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Classes = { "overline" }, Text = label },
                    value
                }
            }
        };
    }

    private static DockPanel BuildSoftwareTab()
    {
        var countText = new TextBlock { Classes = { "caption" }, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(countText, Dock.Top);
        // For example, 57 entries gives "57 installed applications". The caption is docked to the
        // top and the grid fills the rest.
        countText.Bind(TextBlock.TextProperty, new Binding("Software.Count") { StringFormat = "{0} installed applications" });

        var softwareGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
        softwareGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Software"));
        // NAME is the only star column, so it absorbs the width left after VERSION and PUBLISHER
        // take their fixed 120 + 160 = 280 px.
        softwareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "NAME",
            Binding = new Binding("Name"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        softwareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "VERSION",
            Binding = new Binding("Version"),
            Width = new DataGridLength(120),
            CellStyleClasses = { "mono" }
        });
        softwareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "PUBLISHER",
            Binding = new Binding("Publisher"),
            Width = new DataGridLength(160),
            CellStyleClasses = { "muted" }
        });

        return new DockPanel
        {
            Margin = new Thickness(8, 12),
            Children = { countText, softwareGrid }
        };
    }

    /// <summary>
    /// Looks only in the application's resources, not in this control or its ancestors. It yields
    /// null when no application is running, and every caller guards the result with `as` or `is`.
    /// </summary>
    private static object? FindAppResource(string key) => Application.Current?.FindResource(key);

    /// <summary>Ticks the row for the bulk bar.</summary>
    private static CheckBox CreateSelectionCell()
    {
        var check = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The tick is stored on the row item, so it comes back when the grid recreates the cell
        // for a recycled row.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        ToolTip.SetTip(check, "Select for bulk actions");
        return check;
    }

    private static StackPanel CreateStatusCell()
    {
        // The same dot-and-text pair as the detail header, with 8 px spacing here against 6 px
        // there.
        var dot = new StatusDot { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(StatusDot.StatusProperty, new Binding("Status") { Converter = StatusStringToComputerStatusConverter.Instance });
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        if (FindAppResource("FontSize.Caption") is double captionSize)
            text.FontSize = captionSize;
        text.Bind(TextBlock.TextProperty, new Binding("Status"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Status") { Converter = StatusStringToBrushConverter.Instance });
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { dot, text }
        };
    }

    /// <summary>
    /// A new panel is returned each time the template is built. The nullable return type matches
    /// FuncTemplate&lt;Panel?&gt;.
    /// </summary>
    private static Panel? CreateThumbnailPanel() => new WrapPanel();

    /// <summary>A card: the live thumbnail with its bulk-selection box; a click selects the computer for the detail.</summary>
    private Border CreateThumbnailCard()
    {
        // Placed top-left over the thumbnail. In the card's Panel, later children draw on top, so
        // the box sits over LiveThumbnail.
        var check = new CheckBox
        {
            Margin = new Thickness(8, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        ToolTip.SetTip(check, "Select for bulk actions");

        // LiveThumbnail gets no binding of its own and inherits the card's ThumbnailCardViewModel
        // as its data context.
        var card = new Border
        {
            Margin = new Thickness(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Panel { Children = { new LiveThumbnail(), check } }
        };
        // A left click on the check box is handled by the box itself, so with default routing this
        // handler does not see it. Ticking a card then does not also select it.
        card.PointerPressed += OnCardPointerPressed;
        return card;
    }

    /// <summary>One disk: name and free space over a meter of the space used.</summary>
    private static Border CreateDiskRow()
    {
        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var size = new TextBlock { Classes = { "caption" } };
        Grid.SetColumn(size, 1);
        // The size text sits in the Auto column on the right, and the name takes the star column
        // to its left.
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));

        var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        // The converter gets "180" as a string, the same value as the meter's fixed Width below,
        // so the two numbers must be changed together.
        fill.Bind(WidthProperty, new Binding("UsedFraction") { Converter = FractionToWidthConverter.Instance, ConverterParameter = "180" });

        // The fill is left-aligned inside a left-aligned 180 px meter, so it grows from the left
        // edge as UsedFraction rises.
        return new Border
        {
            Classes = { "card-row" },
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { name, size } },
                    new Border { Classes = { "meter" }, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Child = fill }
                }
            }
        };
    }
}
