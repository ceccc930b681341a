/*
 * Shows the settings view for the injected view model and also defines, in code, a list-row
 * template for a device item. Each row has an icon, a bold name above a smaller muted identifier,
 * and a signal reading on the right.
 */
using MauiOrder.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MauiOrder.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        // Every binding in the page resolves against the supplied view model.
        BindingContext = vm;
        BleDeviceList.ItemTemplate = CreateDeviceItemTemplate();
    }

    async void OnBackClicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("..");

    /// <summary>
    /// The factory runs once per displayed item, so each row gets its own controls; bindings use
    /// the item itself as context, so items must expose Name, Id and Rssi.
    /// </summary>
    static DataTemplate CreateDeviceItemTemplate() => new DataTemplate(() =>
    {
        // The Star middle column takes the leftover width, so long names never push the Auto-sized
        // signal column off the right edge.
        var grid = new Grid
        {
            Padding = new Thickness(8, 6),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var icon = new Label
        {
            Text = "🔵",
            FontSize = 16,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var info = new StackLayout
        {
            Spacing = 2,
            Margin = new Thickness(8, 0)
        };
        Grid.SetColumn(info, 1);

        var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        // A dynamic resource is looked up by key at runtime and follows later changes to that
        // resource.
        nameLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelBody");
        info.Children.Add(nameLabel);

        var idLabel = new Label();
        idLabel.SetBinding(Label.TextProperty, "Id");
        idLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelMuted");
        // A locally set value outranks the style's setter, so identifiers stay at 11 whatever
        // LabelMuted specifies.
        idLabel.FontSize = 11;
        info.Children.Add(idLabel);

        grid.Children.Add(info);

        var rssiLabel = new Label();
        Grid.SetColumn(rssiLabel, 2);
        // For example, an Rssi of -67 is displayed as "-67 dBm".
        rssiLabel.SetBinding(Label.TextProperty, new Binding("Rssi", stringFormat: "{0} dBm"));
        rssiLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelMuted");
        rssiLabel.VerticalOptions = LayoutOptions.Center;
        grid.Children.Add(rssiLabel);

        return grid;
    });
}
