/*
 * Builds the algorithms page entirely in code and never loads XAML. InitializeComponent first
 * fills a resource dictionary with theme-aware styles, then assembles a two-row root grid: a
 * warning panel at the top holding the add and delete buttons, and a grouped CollectionView below
 * it. The toolbar items and the two buttons share the same two Clicked handlers. The nested
 * template factories look up styles in root.Resources each time they build a header or a row, so
 * those styles must be assigned before the list renders. Colours are bindings from AppThemeColor,
 * and sizes are chosen per platform by OnPlatformValue.
 */
using CommunityToolkit.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace SyvaRel.Views
{
    public partial class AlgoritmsPage : ContentPage
    {
        /// <summary>
        /// Set only in InitializeComponent; each control's StyleId repeats its field name.
        /// </summary>
        private Button AlgoritmsAddSystemButton;
        private Button AlgoritmsDeleteButton;
        private CollectionView AlgoritmsListView;

        /// <summary>
        /// These attributes tell nullable analysis that the three named controls are assigned here,
        /// so callers need no null checks after this runs.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("AlgoritmsAddSystemButton")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("AlgoritmsDeleteButton")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("AlgoritmsListView")]
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();

            resources.Add("HeaderLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = 20d },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.TextColorProperty, Value = ThemeColor("#2C3E50", "#3498DB") },
                    new Setter { Property = Label.PaddingProperty, Value = new Thickness(15, 12) },
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeColor("#F8F9FA", "#2C2C2C") },
                    new Setter
                    {
                        Property = VisualStateManager.VisualStateGroupsProperty,
                        Value = new VisualStateGroupList
                        {
                            new VisualStateGroup
                            {
                                Name = "CommonStates",
                                States =
                                {
                                    new VisualState
                                    {
                                        Name = "Normal",
                                        Setters =
                                        {
                                            new Setter { Property = VisualElement.ShadowProperty, Value = CreateShadow(1, 2, 0.1f) }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });

            resources.Add("NameLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = 16d },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.TextColorProperty, Value = ThemeColor("#2C3E50", "#E0E0E0") },
                    new Setter { Property = Label.PaddingProperty, Value = new Thickness(5, 0) },
                    new Setter { Property = View.MarginProperty, Value = new Thickness(0, 0, 15, 0) },
                    new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation }
                }
            });

            resources.Add("ValueLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = 16d },
                    new Setter { Property = Label.TextColorProperty, Value = ThemeColor("#495057", "#B0B0B0") },
                    new Setter { Property = Label.PaddingProperty, Value = new Thickness(5, 0) },
                    new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.WordWrap }
                }
            });

            resources.Add("ValueEDLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = 14d },
                    new Setter { Property = Label.TextColorProperty, Value = ThemeColor("#6C757D", "#888888") },
                    new Setter { Property = Label.PaddingProperty, Value = new Thickness(5, 0, 0, 0) },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Italic }
                }
            });

            resources.Add("CardViewStyle", new Style(typeof(Grid))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeColor("#FFFFFF", "#333333") },
                    new Setter { Property = Microsoft.Maui.Controls.Layout.PaddingProperty, Value = OnPlatformValue(new Thickness(10, 10), new Thickness(10, 10), new Thickness(20, 15)) },
                    new Setter { Property = View.MarginProperty, Value = OnPlatformValue(new Thickness(0, 4), new Thickness(0, 4), new Thickness(0, 5)) },
                    new Setter
                    {
                        Property = VisualStateManager.VisualStateGroupsProperty,
                        Value = new VisualStateGroupList
                        {
                            new VisualStateGroup
                            {
                                Name = "CommonStates",
                                States =
                                {
                                    new VisualState
                                    {
                                        Name = "Normal",
                                        Setters =
                                        {
                                            new Setter { Property = VisualElement.ShadowProperty, Value = CreateShadow(2, 8, OnPlatformValue(0.08f, 0.12f, 0.15f)) }
                                        }
                                    },
                                    new VisualState
                                    {
                                        Name = "Selected",
                                        Setters =
                                        {
                                            new Setter { Property = VisualElement.ScaleProperty, Value = 0.98 },
                                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeColor("#E3F2FD", "#2A4365") }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });

            var warningPanelStyle = new Style(typeof(Grid))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeColor("#FFF3CD", "#4A351E") },
                    new Setter { Property = Microsoft.Maui.Controls.Layout.PaddingProperty, Value = new Thickness(15) },
                    new Setter { Property = View.MarginProperty, Value = new Thickness(0, 15, 0, 0) },
                    new Setter
                    {
                        Property = VisualStateManager.VisualStateGroupsProperty,
                        Value = new VisualStateGroupList
                        {
                            new VisualStateGroup
                            {
                                Name = "CommonStates",
                                States =
                                {
                                    new VisualState
                                    {
                                        Name = "Normal",
                                        Setters =
                                        {
                                            new Setter { Property = VisualElement.ShadowProperty, Value = CreateShadow(1, 4, 0.15f) }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            resources.Add("WarningPanelStyle", warningPanelStyle);

            var actionButtonStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.CornerRadiusProperty, Value = 8 },
                    new Setter { Property = Button.PaddingProperty, Value = new Thickness(12, 8) },
                    new Setter { Property = Button.FontSizeProperty, Value = 14d },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter
                    {
                        Property = VisualStateManager.VisualStateGroupsProperty,
                        Value = new VisualStateGroupList
                        {
                            new VisualStateGroup
                            {
                                Name = "CommonStates",
                                States =
                                {
                                    new VisualState
                                    {
                                        Name = "Normal",
                                        Setters = { new Setter { Property = VisualElement.ScaleProperty, Value = 1d } }
                                    },
                                    new VisualState
                                    {
                                        Name = "Pressed",
                                        Setters = { new Setter { Property = VisualElement.ScaleProperty, Value = 0.95 } }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            resources.Add("ActionButtonStyle", actionButtonStyle);

            Resources = resources;

            Title = "Алгоритмы";
            this.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                (Color)Application.Current!.Resources["White"],
                (Color)Application.Current!.Resources["Black"]);
            Padding = OnPlatformValue(new Thickness(0, 0, 0, 0), new Thickness(0, 0, 0, 0), new Thickness(15, 20, 15, 15));
            BindingContext = new SyvaRel.ViewModels.PokazaniyaListViewModel();

            var addToolbarItem = new ToolbarItem
            {
                Text = "Добавить",
                IconImageSource = ImageSource.FromFile("plus.png")
            };
            addToolbarItem.Clicked += AlgoritmsAddSystemButton_Clicked;
            ToolbarItems.Add(addToolbarItem);

            var deleteToolbarItem = new ToolbarItem
            {
                Text = "Удалить",
                IconImageSource = ImageSource.FromFile("minus.png")
            };
            deleteToolbarItem.Clicked += AlgoritmsDeleteButton_Clicked;
            ToolbarItems.Add(deleteToolbarItem);

            var rootGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                }
            };
            rootGrid.SetBinding(VisualElement.BackgroundColorProperty, ThemeColor("#F5F7FA", "#1E1E1E"));

            var warningPanel = new Grid
            {
                Style = warningPanelStyle,
                Margin = new Thickness(0, 0, 0, 15),
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            Grid.SetRow(warningPanel, 0);

            var headerLabel = new Label
            {
                Text = "Подсистемы учета тепловой энергии",
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };
            headerLabel.SetBinding(Label.TextColorProperty, ThemeColor("#856404", "#FFD700"));
            Grid.SetRow(headerLabel, 0);
            warningPanel.Children.Add(headerLabel);

            var separator = new BoxView
            {
                HeightRequest = 2,
                Margin = new Thickness(0, 8),
                HorizontalOptions = LayoutOptions.Fill
            };
            separator.SetBinding(BoxView.ColorProperty, ThemeColor("#F4C27A", "#D4AF37"));
            Grid.SetRow(separator, 1);
            warningPanel.Children.Add(separator);

            var buttonsGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(buttonsGrid, 2);

            AlgoritmsAddSystemButton = new Button
            {
                Text = "Добавить подсистему",
                Style = actionButtonStyle,
                TextColor = Colors.White,
                StyleId = "AlgoritmsAddSystemButton"
            };
            AlgoritmsAddSystemButton.SetBinding(VisualElement.BackgroundColorProperty, ThemeColor("#28A745", "#228B22"));
            AlgoritmsAddSystemButton.Clicked += AlgoritmsAddSystemButton_Clicked;
            Grid.SetColumn(AlgoritmsAddSystemButton, 0);
            buttonsGrid.Children.Add(AlgoritmsAddSystemButton);

            AlgoritmsDeleteButton = new Button
            {
                Text = "Удалить последнюю",
                Style = actionButtonStyle,
                TextColor = Colors.White,
                StyleId = "AlgoritmsDeleteButton"
            };
            AlgoritmsDeleteButton.SetBinding(VisualElement.BackgroundColorProperty, ThemeColor("#DC3545", "#B22222"));
            AlgoritmsDeleteButton.Clicked += AlgoritmsDeleteButton_Clicked;
            Grid.SetColumn(AlgoritmsDeleteButton, 1);
            buttonsGrid.Children.Add(AlgoritmsDeleteButton);

            warningPanel.Children.Add(buttonsGrid);

            var warningLabel = new Label
            {
                Text = "ВНИМАНИЕ! После изменения (добавление или удаление) подсистем учета необходимо переустановить расход хол. воды/подпитки Vx, а также очистить журнал и накопленные значения",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 15, 0, 0)
            };
            warningLabel.SetBinding(Label.TextColorProperty, ThemeColor("#856404", "#FFD700"));
            Grid.SetRow(warningLabel, 3);
            warningPanel.Children.Add(warningLabel);

            rootGrid.Children.Add(warningPanel);

            var listGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(OnPlatformValue(new GridLength(5), new GridLength(5), new GridLength(30))),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(OnPlatformValue(new GridLength(5), new GridLength(5), new GridLength(30)))
                }
            };
            Grid.SetRow(listGrid, 1);

            var listFrame = new Frame
            {
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Transparent,
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.Center,
                MaximumWidthRequest = 1000
            };
            Grid.SetColumn(listFrame, 1);

            AlgoritmsListView = new CollectionView
            {
                IsGrouped = true,
                SelectionMode = SelectionMode.None,
                EmptyView = "Нет данных для отображения",
                VerticalOptions = LayoutOptions.FillAndExpand,
                StyleId = "AlgoritmsListView"
            };

            var groupHeaderTemplate = new DataTemplate();
            var groupHeaderFactory = new GroupHeaderTemplateFactory();
            groupHeaderFactory.parentValues = new object[] { groupHeaderTemplate, AlgoritmsListView, listFrame, listGrid, rootGrid, this };
            groupHeaderFactory.root = this;
            groupHeaderTemplate.LoadTemplate = groupHeaderFactory.LoadDataTemplate;
            AlgoritmsListView.GroupHeaderTemplate = groupHeaderTemplate;

            var itemTemplate = new DataTemplate();
            var itemFactory = new ItemTemplateFactory();
            itemFactory.parentValues = new object[] { itemTemplate, AlgoritmsListView, listFrame, listGrid, rootGrid, this };
            itemFactory.root = this;
            itemTemplate.LoadTemplate = itemFactory.LoadDataTemplate;
            AlgoritmsListView.ItemTemplate = itemTemplate;

            var footer = new BoxView { HeightRequest = 30 };
            footer.SetBinding(VisualElement.BackgroundColorProperty, ThemeColor("#F8F9FA", "#2C2C2C"));
            AlgoritmsListView.Footer = footer;

            listFrame.Content = AlgoritmsListView;
            listGrid.Children.Add(listFrame);
            rootGrid.Children.Add(listGrid);

            Content = rootGrid;
        }

        /// <summary>
        /// Example: ThemeColor("#28A745", "#228B22") gives the add button's green background in the
        /// light or dark variant.
        /// </summary>
        private static BindingBase ThemeColor(string light, string dark)
        {
            // Returns a binding rather than a color, so the value switches when the app theme
            // changes.
            return new AppThemeColor { Light = Color.FromArgb(light), Dark = Color.FromArgb(dark) }.GetBinding();
        }

        private static Shadow CreateShadow(double offsetY, float radius, float opacity)
        {
            // The brush is opaque black; how dark the shadow looks comes from Opacity alone.
            return new Shadow
            {
                Brush = new SolidColorBrush(new Color(0f, 0f, 0f, 1f)),
                Offset = new Point(0, offsetY),
                Radius = radius,
                Opacity = opacity
            };
        }

        /// <summary>
        /// Example: on WinUI, CardViewStyle gets padding Thickness(20, 15) and the list's side
        /// columns are 30 wide instead of 5.
        /// </summary>
        private static T OnPlatformValue<T>(T android, T iOS, T winUI)
        {
            // DeviceInfo.Platform is compared against each platform in turn, and the first match
            // wins.
            if (DeviceInfo.Platform == DevicePlatform.Android)
                return android;
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                return iOS;
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
                return winUI;
            // Any platform other than Android, iOS or WinUI gets default(T), so padding, margins
            // and column widths become zero and shadow opacity 0f.
            return default!;
        }

        /// <summary>
        /// Builds one group header of AlgoritmsListView: the group's GroupName, the subsystem.
        /// parentValues holds the template and the elements around it, innermost first.
        /// </summary>
        private sealed class GroupHeaderTemplateFactory
        {
            public object[] parentValues;
            public AlgoritmsPage root;

            public object LoadDataTemplate()
            {
                // The style is looked up each time a header is built, and the indexer fails if the
                // key is absent from Resources.
                var header = new Label { Style = (Style)root.Resources["HeaderLabelStyle"] };
                // The binding path is resolved against each group object, not against the page's
                // BindingContext.
                header.SetBinding(Label.TextProperty, "GroupName");
                return header;
            }
        }

        /// <summary>
        /// Builds one row of AlgoritmsListView as a card: Name on the left, Value (the channels or
        /// a formula) on the right.
        /// </summary>
        private sealed class ItemTemplateFactory
        {
            public object[] parentValues;
            public AlgoritmsPage root;

            public object LoadDataTemplate()
            {
                // The name column is Auto-sized, so a long name is tail-truncated by
                // NameLabelStyle, while the value in the Star column wraps.
                var name = new Label { Style = (Style)root.Resources["NameLabelStyle"] };
                name.SetBinding(Label.TextProperty, "Name");
                var value = new Label { Style = (Style)root.Resources["ValueLabelStyle"] };
                value.SetBinding(Label.TextProperty, "Value");
                Grid.SetColumn(value, 1);
                // The grid carries CardViewStyle, so its visual states and shadow apply to the
                // card as a whole.
                return new ContentView
                {
                    Content = new Grid
                    {
                        Style = (Style)root.Resources["CardViewStyle"],
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                        Children = { name, value }
                    }
                };
            }
        }
    }

    /// <summary>
    /// A light and a dark colour. GetBinding gives a binding that yields the one matching the app's
    /// theme and follows its changes: Application reports UserAppTheme as changed on every theme
    /// change, and the converter then reads RequestedTheme.
    /// </summary>
    public class AppThemeColor : IValueConverter
    {
        public Color Light { get; set; }
        public Color Dark { get; set; }

        /// <summary>
        /// The binding only signals a theme change; Convert ignores the UserAppTheme value it
        /// receives.
        /// </summary>
        public BindingBase GetBinding() => new Binding(nameof(Application.UserAppTheme), converter: this, source: Application.Current);

        /// <summary>
        /// If Application.Current is null, the comparison is false and Light is returned.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            Application.Current?.RequestedTheme == AppTheme.Dark ? Dark : Light;

        /// <summary>
        /// Only one-way use is supported; a TwoWay binding that writes back throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
