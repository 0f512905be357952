/*
 * Builds the search-result button shown in the main shell. The button holds a two-column grid with
 * a status dot and stacked name and category texts, and each is bound to a property of the data
 * item. Build_1 gets a context from CreateContext and, for each element, calls BeginInit, pushes
 * the element as parent while it sets properties and bindings, then pops and calls EndInit, so the
 * parent stack mirrors the nesting. XamlIlPopulateTrampoline hands the view to db when that is
 * set, and otherwise populates it through XamlIlPopulate.
 */
#pragma warning disable CS0105
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using VelriNor.Console.Views.Controls;
using VelriNor.Console.Views.Converters;
namespace VelriNor.Console.Views.Shell{
    /// <summary>
    /// VelriNor.Console.Views.Shell.MainShellView
    /// </summary>
    public partial class MainShellView : 
        global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// The early return keeps the db path and the XamlIlPopulate path exclusive, so the view is
        /// populated by only one of them.
        /// </summary>
        private static void XamlIlPopulateTrampoline(MainShellView view)
        {
            if (db != null)
            {
                db.Invoke(view);
                return;
            }
            XamlIlPopulate(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class XamlClosure_33
        {
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                // Builds a one-step path that reads the property through an INotifyPropertyChanged
                // accessor, so the target follows the source's change notifications; the converter
                // is attached only when one is passed.
                CompiledBinding CreateBinding(object targetProperty, IPropertyInfo property, IValueConverter converter = null)
                {
                    var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());
                    if (converter != null)
                        extension.Converter = converter;
                    // The target property is set on the shared context only around ProvideValue
                    // and cleared right after, so a later ProvideValue call on the same context
                    // never sees a stale target.
                    context.ProvideTargetProperty = targetProperty;
                    var binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return binding;
                }

                // The button is created first and kept as the context's intermediate root, and it
                // is also the object returned at the end.
                context.IntermediateRoot = new Button();
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                var button = (Button)root;
                context.PushParent(button);
                button.Classes.Add("nav-item");
                button.Classes.Add("search-result");
                // Unlike the two fixed classes above, "highlighted" follows the bound value: a
                // source value of true adds the class and false removes it.
                button.BindClass("highlighted", CreateBinding("class:highlighted", CompiledAvaloniaXaml.XamlIlHelpers.HighlightedBindingProperty()), null);
                button.Bind((AvaloniaProperty)Button.CommandProperty, (BindingBase)CreateBinding(Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.CommandBindingProperty()));

                var grid = new Grid();
                ((ISupportInitialize)grid).BeginInit();
                button.Content = grid;
                context.PushParent(grid);
                // Column 0 takes the status dot's natural width, and column 1 gets all remaining
                // width, so long names are trimmed with an ellipsis instead of widening the grid.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                };

                var statusDot = new StatusDot();
                ((ISupportInitialize)statusDot).BeginInit();
                grid.Children.Add(statusDot);
                context.PushParent(statusDot);
                Grid.SetColumn(statusDot, 0);
                statusDot.VerticalAlignment = VerticalAlignment.Center;
                statusDot.Margin = new Thickness(0, 0, 10, 0);
                // The source status is a string, so StatusStringToComputerStatusConverter turns it
                // into the value that StatusDot.StatusProperty holds.
                statusDot.Bind((AvaloniaProperty)StatusDot.StatusProperty, (BindingBase)CreateBinding(StatusDot.StatusProperty, CompiledAvaloniaXaml.XamlIlHelpers.StatusBindingProperty(), StatusStringToComputerStatusConverter.Instance));
                context.PopParent();
                ((ISupportInitialize)statusDot).EndInit();

                var itemPanel = new StackPanel();
                ((ISupportInitialize)itemPanel).BeginInit();
                grid.Children.Add(itemPanel);
                context.PushParent(itemPanel);
                Grid.SetColumn(itemPanel, 1);
                itemPanel.Spacing = 1;
                itemPanel.VerticalAlignment = VerticalAlignment.Center;

                var nameText = new TextBlock();
                ((ISupportInitialize)nameText).BeginInit();
                itemPanel.Children.Add(nameText);
                context.PushParent(nameText);
                nameText.Bind((AvaloniaProperty)TextBlock.TextProperty, (BindingBase)CreateBinding(TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.NameBindingProperty()));
                nameText.FontWeight = FontWeight.SemiBold;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                // The foreground comes from the "Brush.TextPrimary" dynamic resource, so the brush
                // follows changes to that resource, unlike the fixed SemiBold weight set above.
                var foreground = new DynamicResourceExtension("Brush.TextPrimary");
                // ProvideValue reads the target property from the context, so it is set just for
                // this call and cleared afterwards, as in CreateBinding.
                context.ProvideTargetProperty = TextBlock.ForegroundProperty;
                BindingBase foregroundBinding = foreground.ProvideValue(context);
                context.ProvideTargetProperty = null;
                nameText.Bind((AvaloniaProperty)TextBlock.ForegroundProperty, foregroundBinding);
                context.PopParent();
                ((ISupportInitialize)nameText).EndInit();

                var categoryText = new TextBlock();
                ((ISupportInitialize)categoryText).BeginInit();
                itemPanel.Children.Add(categoryText);
                context.PushParent(categoryText);
                categoryText.Classes.Add("caption");
                categoryText.Bind((AvaloniaProperty)TextBlock.TextProperty, (BindingBase)CreateBinding(TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.CategoryBindingProperty()));
                categoryText.TextTrimming = TextTrimming.CharacterEllipsis;
                context.PopParent();
                ((ISupportInitialize)categoryText).EndInit();

                // These pops unwind the parent stack in reverse order of the pushes (panel, then
                // grid, then button), and each EndInit follows its own pop.
                context.PopParent();
                ((ISupportInitialize)itemPanel).EndInit();
                context.PopParent();
                ((ISupportInitialize)grid).EndInit();
                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// Creates the context with the namespace info provider and the view's resource URI.
            /// When the service provider offers an IRootObjectProvider, its root object becomes the
            /// context's root; the cast throws if that object is not a MainShellView. A null
            /// provider, or one without that service, leaves RootObject unset.
            /// </summary>
            public static CompiledAvaloniaXaml.XamlIlContext.Context<MainShellView> CreateContext(IServiceProvider serviceProvider)
            {
                var context = new CompiledAvaloniaXaml.XamlIlContext.Context<MainShellView>(serviceProvider, new object[] { CompiledAvaloniaXaml.NamespaceInfoProviders.MainShellViewNamespaceInfoProvider.Singleton }, "avares://VelriNor.Console.Views/Shell/MainShellView.axaml");
                if (serviceProvider != null)
                {
                    object rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider));
                    if (rootProvider != null)
                    {
                        context.RootObject = (MainShellView)((IRootObjectProvider)rootProvider).RootObject;
                    }
                }
                return context;
            }
        }
    }
}
