/*
 * Builds the licensing page's visual tree in code rather than markup, binding every text, command
 * and visibility flag by property-name path to the view model that becomes the DataContext.
 * InitializeComponent stacks the header, a load-error line, the status card, a permission hint,
 * the plan list, the apply card and the history grid inside a ScrollViewer. It then attaches a
 * name scope so the copy button's label can be found by name later. Sections gated by
 * CanManageLicensing hide themselves for operators without that right. Besides bound commands, the
 * view handles two clicks itself: choosing a key file, and copying the installation ID, which
 * writes to the clipboard through an optional static hook or the platform clipboard and briefly
 * relabels the button.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace VelriNor.Console.Views.Pages;

/// <summary>The licensing page: shows the current license, seat usage and installation ID, offers buying or renewing, and lets the operator
/// paste a license key (or pick a <c>.dvmlic</c> file) to bind the server. The clipboard write goes through an injectable hook so tests
/// intercept it; copying the installation ID flashes a "Copy" → "Copied" cue for 1.8 s then resets.</summary>
public partial class LicensingView : UserControl
{
    /// <summary>Name of the <see cref="TextBlock"/> inside the copy button, mutated for the copy flash cue.</summary>
    private const string CopyLabelName = "CopyLabel";

    public LicensingView() => InitializeComponent();

    /// <summary>
    /// BuildStatusCard registers the copy label in nameScope before the scope is attached to this
    /// control and completed. That ordering lets FindControl in FlashCopyAffordance resolve the
    /// label by name. None of the bindings resolve at build time; they pick up the DataContext that
    /// each control inherits from this view once it is set.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var page = new StackPanel
        {
            Margin = new Thickness(28, 24, 28, 24),
            Spacing = 20,
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        page.Children.Add(BuildHeader());

        var loadError = BoundTextBlock("ErrorMessage", "caption");
        loadError.Bind(TextBlock.ForegroundProperty, loadError.GetResourceObservable("Brush.Danger"));
        loadError.TextWrapping = TextWrapping.Wrap;
        loadError.Bind(Visual.IsVisibleProperty, WhenSet("ErrorMessage"));
        page.Children.Add(loadError);

        page.Children.Add(BuildStatusCard(nameScope));

        var permissionHint = new Border
        {
            Classes = { "card-row" },
            Child = new TextBlock
            {
                Classes = { "caption" },
                TextWrapping = TextWrapping.Wrap,
                Text = "Applying a license, the installation ID and the license history are available to operators whose role has the Manage licensing permission.",
            },
        };
        permissionHint.Bind(Visual.IsVisibleProperty, new Binding("ShowPermissionHint"));
        page.Children.Add(permissionHint);

        var plans = new StackPanel { Spacing = 10 };
        plans.Bind(Visual.IsVisibleProperty, new Binding("HasPlans"));
        plans.Children.Add(new TextBlock { Classes = { "section" }, Text = "Plans" });
        var planList = new ItemsControl
        {
            ItemsPanel = ItemsPanelLayout,
            // The plan card (.design) builds from bindings alone; it asks no services of its provider.
            ItemTemplate = new FuncDataTemplate<LicensePlanItem>((_, _) => (Control)XamlClosure_15.Build_2(null!)),
        };
        planList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Plans"));
        plans.Children.Add(planList);
        page.Children.Add(plans);

        page.Children.Add(BuildApplyCard());
        page.Children.Add(BuildHistorySection());

        Content = new ScrollViewer { Content = page };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Static because it touches no instance state: the sales, buy and refresh buttons only bind
    /// command names that resolve later against the inherited DataContext.
    /// </summary>
    private static Grid BuildHeader()
    {
        // Column 0 takes the remaining width for the titles, and column 1 sizes to the action
        // buttons, so the actions stay right-aligned.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 0);
        titles.Children.Add(new TextBlock { Classes = { "title" }, Text = "Licensing" });
        titles.Children.Add(new TextBlock { Classes = { "caption" }, Text = "Your VelriNor edition, seats and license key" });
        header.Children.Add(titles);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 1);

        var salesText = BoundTextBlock("SalesEmail");
        salesText.VerticalAlignment = VerticalAlignment.Center;
        // The link button's content is an icon followed by the bound sales address, built by
        // IconLabel with 6 px between them.
        var emailSales = new Button
        {
            Classes = { "link" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = IconLabel(ButtonIcon("Icon.Mail", 15), salesText, 6),
        };
        emailSales.Bind(Button.CommandProperty, new Binding("EmailSalesCommand"));
        ToolTip.SetTip(emailSales, "Email TorviNia about buying or renewing a license");
        actions.Children.Add(emailSales);

        var buy = new Button { Classes = { "primary" }, Content = "Buy license", VerticalAlignment = VerticalAlignment.Center };
        buy.Bind(Button.CommandProperty, new Binding("BuyLicenseCommand"));
        ToolTip.SetTip(buy, "Open the VelriNor page on vendor.example");
        actions.Children.Add(buy);

        var refresh = new Button { Classes = { "secondary" }, Content = "Refresh", VerticalAlignment = VerticalAlignment.Center };
        refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        actions.Children.Add(refresh);

        header.Children.Add(actions);
        return header;
    }

    /// <summary>
    /// Receives the page's name scope so it can register the copy label that the copy handler later
    /// relabels.
    /// </summary>
    private Border BuildStatusCard(INameScope nameScope)
    {
        var body = new StackPanel { Spacing = 16 };

        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var edition = new StackPanel { Spacing = 4 };
        edition.Children.Add(new TextBlock { Classes = { "overline" }, Text = "EDITION" });
        var editionLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var editionName = BoundTextBlock("EditionName", "kpi-value");
        editionName.VerticalAlignment = VerticalAlignment.Center;
        editionLine.Children.Add(editionName);
        var statusPill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "pill" },
            Child = BoundTextBlock("StatusLabel"),
        };
        // Each of the four tone names becomes a style class on the pill. A class is toggled by
        // StringEqualsConverter applied to StatusTone, with that tone name as the converter
        // parameter.
        foreach (var tone in new[] { "success", "info", "warning", "danger" })
            statusPill.BindClass(tone, Matches("StatusTone", tone), null!);
        editionLine.Children.Add(statusPill);
        edition.Children.Add(editionLine);
        edition.Children.Add(BoundTextBlock("EditionDescription", "caption"));
        summary.Children.Add(edition);

        var expiry = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(expiry, 1);
        expiry.Children.Add(new TextBlock { Classes = { "overline" }, Text = "EXPIRES", HorizontalAlignment = HorizontalAlignment.Right });
        var expiresText = BoundTextBlock("ExpiresText", "subtitle");
        expiresText.HorizontalAlignment = HorizontalAlignment.Right;
        expiry.Children.Add(expiresText);
        var expiresDetail = BoundTextBlock("ExpiresDetail", "caption");
        expiresDetail.HorizontalAlignment = HorizontalAlignment.Right;
        expiry.Children.Add(expiresDetail);
        summary.Children.Add(expiry);
        body.Children.Add(summary);

        var seats = new StackPanel { Spacing = 6 };
        var seatsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        seatsHeader.Children.Add(FieldLabel("Seats used"));
        var seatsText = BoundTextBlock("SeatsText", "mono");
        Grid.SetColumn(seatsText, 1);
        seatsHeader.Children.Add(seatsText);
        seats.Children.Add(seatsHeader);
        // ProgressBar's default range is 0 to 100, so SeatUsagePercent is read as a percentage,
        // and the warning and danger classes recolour the bar from SeatUsageTone.
        var seatUsage = new ProgressBar { Classes = { "usage" } };
        seatUsage.Bind(ProgressBar.ValueProperty, new Binding("SeatUsagePercent"));
        seatUsage.BindClass("warning", Matches("SeatUsageTone", "warning"), null!);
        seatUsage.BindClass("danger", Matches("SeatUsageTone", "danger"), null!);
        seats.Children.Add(seatUsage);
        var seatsCaption = BoundTextBlock("SeatsCaption", "caption");
        seatsCaption.TextWrapping = TextWrapping.Wrap;
        seats.Children.Add(seatsCaption);
        body.Children.Add(seats);

        // Fixed 160 px label column and four auto-height rows; AddCell places each label in column
        // 0 and its value in column 1 of the same row.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 10,
        };

        AddCell(details, FieldLabel("Licensed to"), 0, 0);
        var licensee = new StackPanel { Spacing = 1 };
        var licensedTo = BoundTextBlock("LicensedTo");
        licensedTo.FontWeight = FontWeight.SemiBold;
        licensedTo.TextWrapping = TextWrapping.Wrap;
        licensee.Children.Add(licensedTo);
        var licensedToDetail = BoundTextBlock("LicensedToDetail", "caption");
        // The detail line collapses when empty, so a licensee with no extra detail shows a single
        // line.
        licensedToDetail.Bind(Visual.IsVisibleProperty, WhenSet("LicensedToDetail"));
        licensee.Children.Add(licensedToDetail);
        AddCell(details, licensee, 0, 1);

        AddCell(details, FieldLabel("Support & updates until"), 1, 0);
        AddCell(details, BoundTextBlock("SupportUntilText"), 1, 1);

        AddCell(details, FieldLabel("License ID"), 2, 0);
        // A SelectableTextBlock lets the operator select and copy the license ID by hand, without
        // a dedicated button.
        var licenseId = new SelectableTextBlock { Classes = { "mono" } };
        licenseId.Bind(TextBlock.TextProperty, new Binding("LicenseId"));
        AddCell(details, licenseId, 2, 1);

        var installationLabel = FieldLabel("Installation ID");
        installationLabel.VerticalAlignment = VerticalAlignment.Center;
        // The label and its value row both bind CanManageLicensing, so row 3 disappears as a whole
        // for operators without that right.
        installationLabel.Bind(Visual.IsVisibleProperty, new Binding("CanManageLicensing"));
        AddCell(details, installationLabel, 3, 0);

        var installation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        installation.Bind(Visual.IsVisibleProperty, new Binding("CanManageLicensing"));
        var installationId = new SelectableTextBlock { Classes = { "mono" }, VerticalAlignment = VerticalAlignment.Center };
        installationId.Bind(TextBlock.TextProperty, new Binding("InstallationId"));
        installation.Children.Add(installationId);
        // The Name alone is not enough in a code-built tree; registering it in nameScope is what
        // makes FindControl find it.
        var copyLabel = new TextBlock { Name = CopyLabelName, Text = "Copy", VerticalAlignment = VerticalAlignment.Center };
        nameScope.Register(CopyLabelName, copyLabel);
        var copyButton = new Button
        {
            Classes = { "ghost" },
            Content = IconLabel(ButtonIcon("Icon.Copy", 14), copyLabel, 6),
        };
        // A plain Click handler rather than a command, because the copy reads the view model's
        // InstallationId and relabels this button directly.
        copyButton.Click += OnCopyInstallationIdClicked;
        ToolTip.SetTip(copyButton, "Copy the installation ID — TorviNia binds your license to it");
        installation.Children.Add(copyButton);
        AddCell(details, installation, 3, 1);
        body.Children.Add(details);

        // CaptionWhenSet hides each of these three lines while its string is null or empty, so
        // unused messages take no space in the stack.
        var statusMessage = CaptionWhenSet("StatusMessage");
        statusMessage.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(statusMessage);
        body.Children.Add(CaptionWhenSet("WarningMessage"));
        var diagnostic = CaptionWhenSet("DiagnosticText");
        diagnostic.Classes.Add("mono");
        body.Children.Add(diagnostic);

        var card = new Border { Classes = { "card" }, Child = body };
        // When HasLicenseInfo is false the entire card is hidden, while the load-error line and
        // the permission hint outside it stay independent.
        card.Bind(Visual.IsVisibleProperty, new Binding("HasLicenseInfo"));
        return card;
    }

    private Border BuildApplyCard()
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Classes = { "section" }, Text = "Apply license" });
        body.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap,
            Text = "Paste the license key you received from TorviNia (starts with DVMF1.) or choose the .dvmlic file. When this server can reach licence.vendor.example the key is activated online and bound to this installation; offline the signed key is accepted as-is.",
        });

        // AcceptsReturn keeps line breaks in pasted keys. Height grows from 96 to 200 px and then
        // the box scrolls. TextBox.Text binds two-way by default, so typing updates
        // LicenseKeyText.
        var keyBox = new TextBox
        {
            Classes = { "mono" },
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 200,
            PlaceholderText = "DVMF1.…",
        };
        keyBox.Bind(TextBox.TextProperty, new Binding("LicenseKeyText"));
        body.Children.Add(keyBox);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var chooseFile = new Button
        {
            Classes = { "secondary" },
            Content = IconLabel(ButtonIcon("Icon.File", 15), CenteredText("Choose .dvmlic file…"), 8),
        };
        // Unlike Apply, file picking goes through the OnChooseFileClicked handler instead of a
        // view-model command.
        chooseFile.Click += OnChooseFileClicked;
        actions.Children.Add(chooseFile);
        var apply = new Button
        {
            Classes = { "primary" },
            Content = IconLabel(ButtonIcon("Icon.Key", 15), CenteredText("Apply license"), 8),
        };
        apply.Bind(Button.CommandProperty, new Binding("ApplyLicenseCommand"));
        actions.Children.Add(apply);
        var applying = new TextBlock { Classes = { "caption" }, Text = "Applying…", VerticalAlignment = VerticalAlignment.Center };
        applying.Bind(Visual.IsVisibleProperty, new Binding("IsApplying"));
        actions.Children.Add(applying);
        body.Children.Add(actions);

        // Two text blocks share ApplyMessage and overlay each other in one Panel. ApplyFailed
        // picks which one shows: green on success, red on failure, using Avalonia's "!" negation
        // path for the success one. The panel itself hides while the message is empty.
        var result = new Panel();
        result.Bind(Visual.IsVisibleProperty, WhenSet("ApplyMessage"));
        var applied = BoundTextBlock("ApplyMessage");
        applied.TextWrapping = TextWrapping.Wrap;
        applied.Bind(TextBlock.ForegroundProperty, applied.GetResourceObservable("Brush.Success"));
        applied.Bind(Visual.IsVisibleProperty, new Binding("!ApplyFailed"));
        result.Children.Add(applied);
        var failed = BoundTextBlock("ApplyMessage");
        failed.TextWrapping = TextWrapping.Wrap;
        failed.Bind(TextBlock.ForegroundProperty, failed.GetResourceObservable("Brush.Danger"));
        failed.Bind(Visual.IsVisibleProperty, new Binding("ApplyFailed"));
        result.Children.Add(failed);
        body.Children.Add(result);

        var card = new Border { Classes = { "card" }, Child = body };
        card.Bind(Visual.IsVisibleProperty, new Binding("CanManageLicensing"));
        return card;
    }

    /// <summary>
    /// The whole history section, including its error line, is shown only when CanManageLicensing
    /// is true.
    /// </summary>
    private StackPanel BuildHistorySection()
    {
        var section = new StackPanel { Spacing = 10 };
        section.Bind(Visual.IsVisibleProperty, new Binding("CanManageLicensing"));
        section.Children.Add(new TextBlock { Classes = { "section" }, Text = "License history" });

        var historyError = CaptionWhenSet("HistoryError");
        historyError.Bind(TextBlock.ForegroundProperty, historyError.GetResourceObservable("Brush.Danger"));
        historyError.TextWrapping = TextWrapping.Wrap;
        section.Children.Add(historyError);

        // AutoGenerateColumns is off, so only the columns added below appear, in that order. The
        // grid is read-only and scrolls beyond 360 px.
        var history = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            MaxHeight = 360,
        };
        history.Bind(DataGrid.ItemsSourceProperty, new Binding("History"));
        history.Columns.Add(TextColumn("APPLIED", "AppliedAt", new DataGridLength(140), "mono", "muted"));
        history.Columns.Add(new DataGridTemplateColumn
        {
            Header = "LICENSE",
            Width = new DataGridLength(130),
            CellTemplate = new FuncDataTemplate<LicenseHistoryRowViewModel>((_, _) => BuildKeyItem()),
        });
        history.Columns.Add(TextColumn("TYPE", "TypeLabel", new DataGridLength(110)));
        history.Columns.Add(TextColumn("TIER", "Tier", new DataGridLength(110)));
        history.Columns.Add(TextColumn("SEATS", "Seats", new DataGridLength(70), "mono"));
        history.Columns.Add(TextColumn("EXPIRES", "Expires", new DataGridLength(110), "mono", "muted"));
        history.Columns.Add(TextColumn("SOURCE", "Source", new DataGridLength(100)));
        history.Columns.Add(TextColumn("KEY", "KeyPreview", new DataGridLength(170), "mono", "muted"));
        // Every other column has a fixed width; this star column takes whatever width remains, but
        // never less than 140 px.
        var appliedBy = TextColumn("APPLIED BY", "AppliedBy", new DataGridLength(1, DataGridLengthUnitType.Star));
        appliedBy.MinWidth = 140;
        history.Columns.Add(appliedBy);

        // Zero padding lets the grid fill the card edge to edge, and ClipToBounds keeps its
        // content from drawing outside the card's bounds.
        section.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            Child = history,
        });
        return section;
    }

    /// <summary>
    /// Each extra class name is applied to every cell of the column. For example, ("APPLIED",
    /// "AppliedAt", 140, "mono", "muted") yields a 140 px column whose cells carry both classes.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width, params string[] cellClasses)
    {
        var column = new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width };
        foreach (var cellClass in cellClasses)
            column.CellStyleClasses.Add(cellClass);
        return column;
    }

    /// <summary>
    /// The style class is optional; when null, the block gets no class and only the text binding.
    /// </summary>
    private static TextBlock BoundTextBlock(string path, string? styleClass = null)
    {
        var textBlock = new TextBlock();
        if (styleClass is not null) textBlock.Classes.Add(styleClass);
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }

    /// <summary>
    /// Combines a caption-styled bound block with a visibility binding on the same path. An
    /// invisible control is excluded from layout, so an empty message leaves no gap.
    /// </summary>
    private static TextBlock CaptionWhenSet(string path)
    {
        var caption = BoundTextBlock(path, "caption");
        caption.Bind(Visual.IsVisibleProperty, WhenSet(path));
        return caption;
    }

    private static TextBlock FieldLabel(string text) => new() { Classes = { "field-label" }, Text = text };

    private static TextBlock CenteredText(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Icon first, then label, laid out horizontally; the spacing argument sets the gap between
    /// them.
    /// </summary>
    private static StackPanel IconLabel(Path icon, TextBlock label, double spacing)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        content.Children.Add(icon);
        content.Children.Add(label);
        return content;
    }

    /// <summary>
    /// The stroke binds to the Foreground of the nearest ancestor Button, so the icon takes the
    /// same colour as the button's text under whatever style the button has.
    /// </summary>
    private static Path ButtonIcon(string resourceKey, double size)
    {
        var icon = new Path { Classes = { "icon" }, Width = size, Height = size, Data = FindGeometry(resourceKey) };
        icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        return icon;
    }

    /// <summary>
    /// Returns null when there is no running Application, the key is absent, or the resource is not
    /// a Geometry; the Path then draws nothing.
    /// </summary>
    private static Geometry? FindGeometry(string resourceKey) => Application.Current?.FindResource(resourceKey) as Geometry;

    private static void AddCell(Grid grid, Control cell, int row, int column)
    {
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// StringConverters.IsNotNullOrEmpty turns the bound string into a bool, so null and "" both
    /// hide the target.
    /// </summary>
    private static Binding WhenSet(string path) => new(path) { Converter = StringConverters.IsNotNullOrEmpty };

    /// <summary>
    /// The compared value travels as ConverterParameter, so one converter instance serves every
    /// tone check.
    /// </summary>
    private static Binding Matches(string path, string value) => new(path)
    {
        Converter = StringEqualsConverter.Instance,
        ConverterParameter = value,
    };

    /// <summary>
    /// Does nothing unless the DataContext is a LicensingViewModel. A null or empty InstallationId
    /// triggers neither a copy nor the label flash.
    /// </summary>
    private void OnCopyInstallationIdClicked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not LicensingViewModel vm) return;
        var id = vm.InstallationId;
        // Fire-and-forget the clipboard write (Avalonia's IClipboard is async); we don't await so the click stays responsive.
        if (!string.IsNullOrEmpty(id))
        {
#pragma warning disable CS4014
            _ = CopyTextToClipboardAsync(id);
#pragma warning restore CS4014
            FlashCopyAffordance();
        }
    }

    /// <summary>
    /// The hook is read once into a local variable. When it is set, it alone receives the text and
    /// the platform clipboard is never written.
    /// </summary>
    private async Task CopyTextToClipboardAsync(string text)
    {
        var testClipboard = LicensingView.ClipboardCopyTextHook;
        if (testClipboard is not null) { await testClipboard(this, text); return; }
        await ClipboardSetTextAsync(this, text);
    }

    /// <summary>Test injection point for clipboard writes. Production leaves this null and lets the view's clipboard write go to Avalonia's async API.</summary>
    internal static Func<LicensingView, string, Task>? ClipboardCopyTextHook { get; set; }

    /// <summary>
    /// A view not yet attached to a visual root has no TopLevel and so no clipboard; in that case,
    /// and whenever Clipboard is null, the call returns without writing.
    /// </summary>
    private static async Task ClipboardSetTextAsync(LicensingView view, string text)
    {
        var root = view.VisualRoot;
        if (root is null) return;
        var clipboard = TopLevel.GetTopLevel(view)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(text);
    }

    /// <summary>Visual cue: flip the inner TextBlock from "Copy" to "Copied" for 1.8 s then back. The reset is skipped if the label is no
    /// longer loaded.</summary>
    private void FlashCopyAffordance()
    {
        // Returns without a cue if the name scope does not yield the label.
        var label = this.FindControl<TextBlock>(CopyLabelName);
        if (label is null) return;
        label.Text = "Copied";
        // A new timer is created on each click. Its handler stops it on the first tick, so each
        // timer fires once, 1800 ms after its click.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // If the view has been unloaded by the time the timer fires, the label is left as
            // "Copied" rather than written while off-screen.
            if (label is not null && label.IsLoaded) label.Text = "Copy";
        };
        timer.Start();
    }
}
