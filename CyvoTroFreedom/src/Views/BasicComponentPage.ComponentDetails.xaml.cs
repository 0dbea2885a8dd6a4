/*
 * Builds the component details view in code and returns it inside a scroll view. Every label,
 * button and section is bound by property path to BasicComponentPageViewModel members, so text,
 * enabled and visible states follow whatever object becomes the binding context rather than being
 * set here. BuildComponentDetails stacks the sections top to bottom and calls AddField for each
 * caption/value pair, placing the page's map field in a fixed-height grid with an overlaid button.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CyvoTro.Freedom.ViewModels;

namespace CyvoTro.Freedom.Views
{
    public partial class BasicComponentPage : ContentPage
    {
        /// <summary>
        /// Elements are appended in display order, so moving an Add call moves that section on
        /// screen. No binding sets a Source, so each resolves against the binding context the
        /// layout inherits from the page.
        /// </summary>
        private View BuildComponentDetails()
        {
            var layout = new StackLayout { Padding = 10, Spacing = 6 };

            var tagLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 20 };
            tagLabel.SetBinding(Label.TextProperty, nameof(BasicComponentPageViewModel.Tag));
            layout.Children.Add(tagLabel);

            var statusLabel = new Label();
            statusLabel.SetBinding(Label.TextProperty, nameof(BasicComponentPageViewModel.Status));
            layout.Children.Add(statusLabel);

            var previousButton = new Button { Text = "Previous" };
            previousButton.SetBinding(Button.CommandProperty, nameof(BasicComponentPageViewModel.PreviousCommand));
            previousButton.SetBinding(VisualElement.IsEnabledProperty, nameof(BasicComponentPageViewModel.HasPrevious));

            var nextButton = new Button { Text = "Next" };
            nextButton.SetBinding(Button.CommandProperty, nameof(BasicComponentPageViewModel.NextCommand));
            nextButton.SetBinding(VisualElement.IsEnabledProperty, nameof(BasicComponentPageViewModel.HasNext));

            var navigation = new StackLayout { Orientation = StackOrientation.Horizontal };
            navigation.Children.Add(previousButton);
            navigation.Children.Add(nextButton);
            layout.Children.Add(navigation);

            var dorLeakLabel = new Label { TextColor = Color.Red, FontAttributes = FontAttributes.Bold };
            dorLeakLabel.SetBinding(Label.TextProperty, nameof(BasicComponentPageViewModel.DorLeakMessage));
            // The message text can stay set while HasDorOrLeak is false, because this visibility
            // binding hides the label without clearing it.
            dorLeakLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(BasicComponentPageViewModel.HasDorOrLeak));
            layout.Children.Add(dorLeakLabel);

            // A null visibility path leaves the field always shown; Size and Area pass their Has
            // flags so each caption and value hide together.
            AddField(layout, nameof(BasicComponentPageViewModel.LUnitLabel), nameof(BasicComponentPageViewModel.LUnit), null);
            AddField(layout, nameof(BasicComponentPageViewModel.TypeLabel), nameof(BasicComponentPageViewModel.Type), null);
            AddField(layout, nameof(BasicComponentPageViewModel.SubTypeLabel), nameof(BasicComponentPageViewModel.SubType), null);
            AddField(layout, nameof(BasicComponentPageViewModel.SizeLabel), nameof(BasicComponentPageViewModel.Size), nameof(BasicComponentPageViewModel.HasSize));
            AddField(layout, nameof(BasicComponentPageViewModel.AreaLabel), nameof(BasicComponentPageViewModel.Area), nameof(BasicComponentPageViewModel.HasArea));
            AddField(layout, nameof(BasicComponentPageViewModel.LocationDescriptionLabel), nameof(BasicComponentPageViewModel.LocationDescription), null);

            var fullButton = new Button { Text = "Full Map", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start };
            fullButton.SetBinding(Button.CommandProperty, nameof(BasicComponentPageViewModel.FullCommand));

            // A grid with no row or column definitions puts both children in one cell, so the
            // button added after the map draws on top of it, pinned top-right by its End/Start
            // options. The 250 height request gives the map a definite size inside the vertical
            // stack.
            var mapSection = new Grid { HeightRequest = 250 };
            mapSection.SetBinding(VisualElement.IsVisibleProperty, nameof(BasicComponentPageViewModel.MapsAvailable));
            mapSection.Children.Add(map);
            mapSection.Children.Add(fullButton);
            layout.Children.Add(mapSection);

            var distanceCaption = new Label { Text = "Distance", FontAttributes = FontAttributes.Bold };
            distanceCaption.SetBinding(VisualElement.IsVisibleProperty, nameof(BasicComponentPageViewModel.HasDistance));

            var distanceValue = new Label();
            distanceValue.SetBinding(Label.TextProperty, nameof(BasicComponentPageViewModel.DistanceString));
            distanceValue.SetBinding(VisualElement.IsVisibleProperty, nameof(BasicComponentPageViewModel.HasDistance));

            // Rotation is in degrees clockwise, so a Bearing of 90 turns the up arrow to point
            // right and 180 turns it to point down.
            var compass = new Label { Text = "\u2191", FontSize = 32, HorizontalOptions = LayoutOptions.Center };
            compass.SetBinding(VisualElement.IsVisibleProperty, nameof(BasicComponentPageViewModel.ShowCompass));
            compass.SetBinding(VisualElement.RotationProperty, nameof(BasicComponentPageViewModel.Bearing));

            var distanceSection = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Hiding this row when HasDistance is false also hides its children, so the compass
            // shows only when HasDistance and ShowCompass are both true.
            distanceSection.SetBinding(VisualElement.IsVisibleProperty, nameof(BasicComponentPageViewModel.HasDistance));
            distanceSection.Children.Add(distanceCaption);
            distanceSection.Children.Add(distanceValue);
            distanceSection.Children.Add(compass);
            layout.Children.Add(distanceSection);

            // The scroll view lets the stack grow taller than the screen without clipping the
            // lower sections.
            return new ScrollView { Content = layout };
        }

        /// <summary>
        /// Adds a bold caption followed by its value label, each bound by path. When visiblePath is
        /// given, both labels share that one visibility binding, so neither can show without the
        /// other.
        /// </summary>
        private static void AddField(StackLayout layout, string labelPath, string valuePath, string visiblePath)
        {
            var caption = new Label { FontAttributes = FontAttributes.Bold };
            caption.SetBinding(Label.TextProperty, labelPath);

            var value = new Label();
            value.SetBinding(Label.TextProperty, valuePath);

            // Without a visibility binding both labels keep the default visible state.
            if (visiblePath != null)
            {
                caption.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
                value.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            }

            layout.Children.Add(caption);
            layout.Children.Add(value);
        }
    }
}
