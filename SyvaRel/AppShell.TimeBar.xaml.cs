/*
 * Builds the shell's bottom time bar as a DataTemplate: a grid whose top row holds a thin gradient
 * separator and whose second row holds an "О программе" button, a device time and date readout,
 * and a set-time image button. Each element gets separate light and dark theme colors, and
 * padding, icon and size differ between mobile (Android, iOS) and Windows. The clock text comes
 * from bindings to TimeInDevice and DateInDevice, and the two buttons are wired to the shell's
 * AboutProgramButton_Clicked and SetTimeButton_Clicked handlers. FindStyle resolves a named style
 * from shell resources first, then application resources.
 */
using SyvaRel.Views;
namespace SyvaRel
{
    public partial class AppShell : Shell
    {

        /// <summary>
        /// Шаблон панели с кнопкой «О программе», временем и датой устройства и кнопкой установки времени
        /// </summary>
        private DataTemplate CreateTimeBarTemplate()
        {
            // The factory overload calls BuildTimeBar each time the template is instantiated, so
            // each instance gets its own grid and controls.
            return new DataTemplate(BuildTimeBar);
        }

        private object BuildTimeBar()
        {
            // A platform that is none of Android, iOS or WinUI leaves both flags false, so every
            // platform-specific branch below is skipped. On such a platform the set-time button
            // never gets an image source.
            bool isMobile = DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS;
            bool isWindows = DeviceInfo.Platform == DevicePlatform.WinUI;

            // Column layout Auto/Star/Auto puts the about button on the left and the set-time
            // button on the right. The clock takes the remaining middle width and aligns to its
            // end.
            var grid = new Grid
            {
                Padding = new Thickness(12, 10),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 5
            };
            // For each SetAppThemeColor call, the first color applies in the light theme and the
            // second in the dark theme, and the value switches when the theme changes.
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#FFFFFF"), Color.FromArgb("#1E1E22"));

            // Разделительная полоса с градиентом
            var separator = new Frame
            {
                HeightRequest = 1,
                CornerRadius = 0,
                HasShadow = false,
                Padding = new Thickness(0),
                Margin = new Thickness(0, -6, 0, 0)
            };
            // The separator spans all three columns so it runs the full width. Its -6 top margin
            // pulls it up into the grid's 10-unit top padding.
            Grid.SetRow(separator, 0);
            Grid.SetColumnSpan(separator, 3);
            separator.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F1F3F5"), Color.FromArgb("#2D2D33"));
            if (isMobile)
                separator.MinimumHeightRequest = 2;
            else if (isWindows)
                separator.MinimumHeightRequest = 1;

            // The points are relative to the element's bounds, so (0,0) to (1,0) makes the
            // gradient run horizontally from the left edge to the right edge.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0)
            };
            var startStop = new GradientStop { Offset = 0f };
            startStop.SetAppThemeColor(GradientStop.ColorProperty, Color.FromArgb("#4361EE"), Color.FromArgb("#5E72EB"));
            gradient.GradientStops.Add(startStop);
            var endStop = new GradientStop { Offset = 1f };
            endStop.SetAppThemeColor(GradientStop.ColorProperty, Color.FromArgb("#8E44AD"), Color.FromArgb("#8E44AD"));
            gradient.GradientStops.Add(endStop);
            separator.Background = gradient;
            grid.Children.Add(separator);

            // Кнопка «О программе»
            var aboutButton = new Button
            {
                StyleId = "AboutProgramButton",
                Text = "О программе",
                ImageSource = ImageSource.FromFile("about.png"),
                LineBreakMode = LineBreakMode.WordWrap
            };
            Grid.SetRow(aboutButton, 1);
            Grid.SetColumn(aboutButton, 0);
            // If no style is found this assigns null and the button stays unstyled. The properties
            // set after this line are local values, so they override any setter for the same
            // property in the style.
            aboutButton.Style = FindStyle("AboutProgramButtonStyle");
            aboutButton.Clicked += AboutProgramButton_Clicked;
            aboutButton.CornerRadius = 14;
            if (isMobile)
                aboutButton.Padding = new Thickness(10, 8);
            else if (isWindows)
                aboutButton.Padding = new Thickness(16, 8);
            aboutButton.FontSize = 13;
            aboutButton.FontFamily = "Medium";
            aboutButton.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F8F9FA"), Color.FromArgb("#2A2A32"));
            aboutButton.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#495057"), Color.FromArgb("#B0B3B8"));
            aboutButton.BorderWidth = 0;
            aboutButton.HeightRequest = 36;
            aboutButton.HorizontalOptions = LayoutOptions.Start;
            grid.Children.Add(aboutButton);

            // Время и дата устройства
            var clockStack = new VerticalStackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(clockStack, 1);
            Grid.SetColumn(clockStack, 1);

            var timeLabel = new Label
            {
                StyleId = "ShellTimeLabel",
                FontFamily = "Bold",
                FontSize = 18,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            timeLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#212529"), Color.FromArgb("#E9ECEF"));
            var timeSpan = new Span { StyleId = "ShellTimeSpan" };
            // The binding has no explicit source, so the "TimeInDevice" path is resolved against
            // the BindingContext inherited by the templated content. The date span below works the
            // same way with "DateInDevice".
            timeSpan.SetBinding(Span.TextProperty, "TimeInDevice");
            var timeText = new FormattedString();
            timeText.Spans.Add(timeSpan);
            timeLabel.FormattedText = timeText;
            clockStack.Children.Add(timeLabel);

            var dateLabel = new Label
            {
                FontFamily = "Regular",
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            dateLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#6C757D"), Color.FromArgb("#868E96"));
            var dateSpan = new Span { StyleId = "ShellDateSpan" };
            dateSpan.SetBinding(Span.TextProperty, "DateInDevice");
            var dateText = new FormattedString();
            dateText.Spans.Add(dateSpan);
            dateLabel.FormattedText = dateText;
            clockStack.Children.Add(dateLabel);
            grid.Children.Add(clockStack);

            // Кнопка установки времени
            var setTimeButton = new ImageButton();
            // On mobile the icon is capped at 40 by 40. On Windows no size limit is set, so the
            // image keeps its natural size with extra side margins.
            if (isMobile)
            {
                setTimeButton.Source = "settime3.png";
                setTimeButton.Margin = new Thickness(0);
                setTimeButton.MaximumWidthRequest = 40;
                setTimeButton.MaximumHeightRequest = 40;
            }
            else if (isWindows)
            {
                setTimeButton.Source = "settime2.png";
                setTimeButton.Margin = new Thickness(10, 0, 20, 0);
            }
            Grid.SetRow(setTimeButton, 1);
            Grid.SetColumn(setTimeButton, 2);
            setTimeButton.Clicked += SetTimeButton_Clicked;
            grid.Children.Add(setTimeButton);

            return grid;
        }

        private Style? FindStyle(string key)
        {
            // The shell's own dictionary is checked first, so a shell-level style overrides an
            // application-level one with the same key. The "?? false" treats a missing
            // Application.Current as not found.
            if (Resources.TryGetValue(key, out var value) || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
                return value as Style;
            return null;
        }
    }
}
