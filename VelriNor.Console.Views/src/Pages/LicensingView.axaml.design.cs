/*
 * Builds one fixed-width pricing card for a licensing offer, laying out a stack of name, tier,
 * price, details, feature list, note and a buy button. Every text comes from a binding on the
 * card's DataContext, so one offer object fills in the whole card. Optional lines hide themselves
 * when their bound text is null or empty. The buy button reaches past the offer to the enclosing
 * list's DataContext for its command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace VelriNor.Console.Views.Pages {
    public partial class LicensingView {
        private partial class XamlClosure_15 {
            /// <summary>
            /// Each call returns a new, independent Border tree, so the method can run once per
            /// offer in a list.
            /// </summary>
            public static object Build_2(IServiceProvider provider) {
                var card = new Border();
                card.Classes.Add("card");
                card.Width = 276d;

                // Children are added in order, so this order is the top-to-bottom reading order of
                // the card, with 10 units between sections.
                var content = new StackPanel { Spacing = 10d };
                card.Child = content;

                var header = new StackPanel { Spacing = 2d };
                content.Children.Add(header);

                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                title.FontWeight = FontWeight.SemiBold;
                title.FontSize = 15d;
                title.TextWrapping = TextWrapping.Wrap;
                header.Children.Add(title);

                var tagline = new TextBlock();
                tagline.Classes.Add("caption");
                tagline.Bind(TextBlock.TextProperty, new Binding("TierLabel"));
                header.Children.Add(tagline);

                var pricePanel = new StackPanel { Spacing = 1d };
                content.Children.Add(pricePanel);

                var price = new TextBlock();
                price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
                price.FontSize = 22d;
                price.FontWeight = FontWeight.SemiBold;
                // DynamicResource keeps the price colour tied to the current "Brush.Primary"
                // resource, so a later change of that resource recolours the price.
                price.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Primary"));
                pricePanel.Children.Add(price);

                var priceNote = new TextBlock();
                priceNote.Classes.Add("caption");
                priceNote.Bind(TextBlock.TextProperty, new Binding("TaxText"));
                // IsNotNullOrEmpty turns a null or "" TaxText into false, which collapses the line
                // so it takes no space in the panel.
                priceNote.Bind(Visual.IsVisibleProperty, new Binding("TaxText") { Converter = StringConverters.IsNotNullOrEmpty });
                pricePanel.Children.Add(priceNote);

                var details = new StackPanel { Spacing = 3d };
                content.Children.Add(details);

                var firstDetail = new TextBlock();
                firstDetail.Bind(TextBlock.TextProperty, new Binding("SeatsText"));
                details.Children.Add(firstDetail);

                var secondDetail = new TextBlock();
                secondDetail.Bind(TextBlock.TextProperty, new Binding("TermText"));
                details.Children.Add(secondDetail);

                var extraDetail = new TextBlock();
                extraDetail.Bind(TextBlock.TextProperty, new Binding("SupportText"));
                // The support line hides itself the same way, so an offer with no SupportText
                // shows just the seats and term lines.
                extraDetail.Bind(Visual.IsVisibleProperty, new Binding("SupportText") { Converter = StringConverters.IsNotNullOrEmpty });
                details.Children.Add(extraDetail);

                var features = new ItemsControl();
                features.Bind(ItemsControl.ItemsSourceProperty, new Binding("Features"));
                // The builder ignores both arguments, so the string item reaches the built control
                // only through its DataContext, which the template host sets to that string.
                features.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildFeatureItem());
                content.Children.Add(features);

                var note = new TextBlock();
                note.Classes.Add("caption");
                note.Bind(TextBlock.TextProperty, new Binding("Note"));
                note.TextWrapping = TextWrapping.Wrap;
                note.Bind(Visual.IsVisibleProperty, new Binding("Note") { Converter = StringConverters.IsNotNullOrEmpty });
                content.Children.Add(note);

                var buyButton = new Button();
                buyButton.Classes.Add("primary");
                buyButton.Content = "Buy";
                buyButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                buyButton.HorizontalContentAlignment = HorizontalAlignment.Center;
                // The card's DataContext is a single offer, so the command is read from the
                // DataContext of the nearest ItemsControl ancestor instead. No CommandParameter is
                // set, so the command is given null.
                buyButton.Bind(Button.CommandProperty, new Binding("DataContext.BuyCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                // The tooltip is fixed text and does not change with the bound offer.
                ToolTip.SetTip(buyButton, "Open the VelriNor page on store.example");
                content.Children.Add(buyButton);

                return card;
            }
        }
    }
}
