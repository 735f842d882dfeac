/*
 * Builds a project settings editor. It shows a list of categories and, for the selected category,
 * a generated card for each setting, with an editor chosen by the setting's type. Editors write
 * straight into the shared Setting objects as the user types, clicks or leaves a field, so the
 * settings in memory change before any save. Settings under the "LiveLink" key also push endpoint
 * changes to the LiveLink plugin as they happen. Saving calls Save and, when the Motion Capture
 * category differs from the JSON snapshot taken when it was first shown, unloads and reloads the
 * OmniViewCapture plugin before closing.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using CalvaVo.Components;
using CalvaVo.DllImports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVo.Windows
{
    public partial class ProjectSettingsWindow : Window
    {
        /// <summary>
        /// JSON of the Motion Capture category as it looked when first shown. The empty string
        /// means no snapshot has been taken yet, and SaveButton_Click compares against this value
        /// to decide whether the capture plugin is reloaded.
        /// </summary>
        private string mocap_settings = "";
        /// <summary>
        /// JSON of the most recently generated category whose keys include "LiveLink". It is
        /// rewritten on each GenerateUI call that meets that key.
        /// </summary>
        private string live_settings = "";
        /// <summary>
        /// Text a field held when it gained focus, shared by every text box. LostFocus compares
        /// against it, so LiveLink endpoints are touched only when the text really changed. Only
        /// one box has focus at a time, so each GotFocus/LostFocus pair reads its own value.
        /// </summary>
        private string originalText = "";

        public ProjectSettingsWindow()
        {
            InitializeComponent();

            PopulateCategories();

            // PreviewKeyDown tunnels down from the window, so Enter closes it even while a text
            // box has focus. This path skips SaveButton_Click: Save is not called and the plugin
            // is not reloaded, though edits already written into Setting objects remain.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Close();
                }
            };
        }

        private void PopulateCategories()
        {
            
            // Categories are listed in the order of Categories.Keys. Selecting the first one makes
            // its settings the ones shown when the window opens.
            var categories = Project.Instance.settings.Categories.Keys.ToList();
            CategoryList.ItemsSource = categories;
            if (categories.Any())
            {
                CategoryList.SelectedItem = categories.First();
            }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern check ignores a null selection or a key that isn't found, leaving the
            // panel as it was.
            if (CategoryList.SelectedItem is string selectedCategory && 
                Project.Instance.settings.Categories.TryGetValue(selectedCategory, out var settings))
            {
                // The snapshot is taken only on the first visit because editors change the
                // settings in place, so a later visit would capture the edited state and hide
                // those changes from the save check. If the category is never opened, the snapshot
                // stays empty, the serialized category differs from it, and saving reloads the
                // plugin.
                if (selectedCategory == "Motion Capture" && mocap_settings == "") mocap_settings = JsonConvert.SerializeObject(settings);
                GenerateUI(settings);
            }
        }

        private void GenerateUI(Dictionary<string, Setting> settings)
        {
            // Clearing first makes a category switch replace the previous cards instead of
            // appending to them.
            SettingsPanel.Items.Clear();
            foreach (var setting in settings)
            {
                if (setting.Key == "LiveLink")
                    live_settings = JsonConvert.SerializeObject(settings);

                // Each top-level setting gets its own two-column grid: labels take their natural
                // width in column 0 and editors fill the rest.
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                int rowIndex = 0;

                // A group with properties renders as a bold header row followed by an indented
                // nested grid of its user-visible sub-settings. The group's own User flag is not
                // checked.
                if (setting.Value.Type == "group" && setting.Value.Properties != null)
                {
                    var header = new TextBlock
                    {
                        Text = setting.Value.Label,
                        FontSize = 16,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0)
                    };
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetColumn(header, 0);
                    Grid.SetRow(header, rowIndex);
                    grid.Children.Add(header);
                    rowIndex++;

                    var groupGrid = new Grid();
                    groupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    groupGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    groupGrid.Background = Brushes.Transparent;
                    groupGrid.Margin = new Thickness(10, 0, 0, 0); 

                    int groupRowIndex = 0;
                    foreach (var subSetting in setting.Value.Properties)
                    {
                        // Hidden sub-settings are skipped before a row is added, so groupRowIndex
                        // counts only visible rows and leaves no gaps.
                        if (!subSetting.Value.User) continue;
                        var subRowDefinition = new RowDefinition { Height = GridLength.Auto };
                        groupGrid.RowDefinitions.Add(subRowDefinition);

                        var subLabel = new TextBlock
                        {
                            Text = subSetting.Value.Label,
                            Margin = new Thickness(5)
                        };
                        subLabel.ToolTip = subSetting.Value.Description;
                        Grid.SetRow(subLabel, groupRowIndex);
                        Grid.SetColumn(subLabel, 0);

                        

                        groupGrid.Children.Add(subLabel);

                        // The group's key, not the sub-setting's key, is passed as category, so
                        // every editor inside a "LiveLink" group gets the endpoint behaviour.
                        UIElement subInputControl = CreateInputControl(subSetting.Value, setting.Key);
                        // An unknown type gets no editor, so its row holds only the label.
                        if (subInputControl != null)
                        {
                            Grid.SetRow(subInputControl, groupRowIndex);
                            Grid.SetColumn(subInputControl, 1);
                            groupGrid.Children.Add(subInputControl);
                        }

                        groupRowIndex++;
                    }

                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetColumn(groupGrid, 0);
                    Grid.SetRow(groupGrid, rowIndex);
                    grid.Children.Add(groupGrid);
                }
                else if (setting.Value.Value != null && !string.IsNullOrEmpty(setting.Value.Value.ToString()))
                {
                    // A hidden plain setting leaves the loop body here and gets no card at all. A
                    // plain setting whose value is null or empty matches neither branch and still
                    // gets an empty card.
                    if (!setting.Value.User) continue;
                    var rowDefinition = new RowDefinition { Height = GridLength.Auto };
                    grid.RowDefinitions.Add(rowDefinition);

                    var label = new TextBlock { Text = setting.Value.Label, Margin = new Thickness(0, 0, 5, 0),
                                                VerticalAlignment = VerticalAlignment.Center };
                    label.ToolTip = setting.Value.Description;
                    Grid.SetColumn(label, 0);
                    Grid.SetRow(label, rowIndex);
                    grid.Children.Add(label);

                    // Plain settings pass their own key as category, so a top-level setting keyed
                    // "LiveLink" triggers the plugin updates.
                    UIElement inputControl = CreateInputControl(setting.Value, setting.Key);
                    if (inputControl != null)
                    {
                        Grid.SetColumn(inputControl, 1);
                        Grid.SetRow(label, rowIndex);
                        grid.Children.Add(inputControl);
                    }
                }

                // Create a border around each setting
                var border = new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(15),
                    Margin = new Thickness(10, 10, 10, 10), 
                    Padding = new Thickness(15)
                };

                // The theme's faint primary brush is used when that resource exists; otherwise the
                // card keeps its default background.
                if (TryFindResource("MaterialDesign.Brush.Primary.Faint") is Brush faintBrush)
                {
                    border.Background = faintBrush;
                }

                // The minimum height keeps a card visible even when its grid holds nothing, such
                // as a group whose sub-settings are all hidden.
                border.MinHeight = 60;
                border.Child = grid;
                SettingsPanel.Items.Add(border);
            }
        }

        private UIElement CreateInputControl(Setting setting, string category) // category here is to check if it's LiveLink
        {
            // Stays null when the setting is not user-editable or its Type matches no case;
            // callers then show only the label.
            UIElement? inputControl = null;

            if (setting.User)
            {
                switch (setting.Type)
                {
                    case "text":
                        // Shows the current value, falling back to the default when the value is
                        // null.
                        var textBox = new TextBox { Width = 200, Text = setting.Value?.ToString() ?? setting.Default?.ToString() };
                        // Every keystroke is written into setting.Value, so the edit is live
                        // before saving.
                        textBox.TextChanged += (s, e) => setting.Value = ((TextBox)s).Text;
                        textBox.GotFocus += (s, e) => originalText = textBox.Text;
                        // For LiveLink, a changed field sets the plugin's unicast endpoint and
                        // then calls Activate on every LiveLink component in the project. Without
                        // the plugin nothing happens.
                        textBox.LostFocus += (s, e) => { if (textBox.Text != originalText && category == "LiveLink")
                            {
                                LiveLinkPlugin? liveLinkPlugin = Project.Instance.GetPlugin<LiveLinkPlugin>();
                                if (liveLinkPlugin != null)
                                {
                                    liveLinkPlugin.SetUnicastEndpoint(textBox.Text);
                                    foreach (LiveLink liveLink in Project.Instance.GetComponents<LiveLink>())
                                    {
                                        liveLink.Activate();
                                    }
                                }
                            } 
                        };
                        inputControl = textBox;
                        break;

                    case "number":
                        var numberTextBox = new TextBox { Width = 200, Text = setting.Value?.ToString() ?? setting.Default?.ToString() };
                        numberTextBox.PreviewTextInput += (s, e) =>
                        {
                            var tb = (TextBox)s;
                            // The candidate is the current text with the typed characters inserted
                            // at the caret. Input is rejected when the candidate fails
                            // IsNumericInput; for example, typing "." at the end of "1.5" gives
                            // "1.5.", which has two points.
                            var newText = tb.Text.Insert(tb.CaretIndex, e.Text);
                            e.Handled = !IsNumericInput(newText);
                        };
                        // The value is stored only when focus leaves, as a float, so it lags
                        // behind the box while typing. Blank, ".", "-" (which IsNumericInput lets
                        // through mid-typing) and unparsable text are replaced by Default's text,
                        // or "0" when Default is null. For example, leaving "-" with no default
                        // shows "0" and stores 0f.
                        numberTextBox.LostFocus += (s, e) =>
                        {
                            var textBox = (TextBox)s;
                            if (!string.IsNullOrEmpty(textBox.Text) && textBox.Text != "." && textBox.Text != "-")
                            {
                                if (float.TryParse(textBox.Text, out float value))
                                {
                                    setting.Value = value;
                                }
                                else
                                {
                                    textBox.Text = setting.Default?.ToString() ?? "0";
                                    setting.Value = float.Parse(textBox.Text);
                                }
                            }
                            else
                            {
                                textBox.Text = setting.Default?.ToString() ?? "0";
                                setting.Value = float.Parse(textBox.Text);
                            }
                        };
                        inputControl = numberTextBox;
                        break;

                    case "bool":
                        // A null value falls back to Default. The cast requires that object to be
                        // a boxed bool or null.
                        var checkBox = new CheckBox { Width = 200, IsChecked = (bool?)(setting.Value ?? setting.Default) };
                        checkBox.Checked += (s, e) => setting.Value = true;
                        checkBox.Unchecked += (s, e) => setting.Value = false;
                        inputControl = checkBox;
                        break;

                    case "dropdown":
                        // Options supply the choices, and the current or default value is selected
                        // by its string form. A change stores the selected item's string, or null
                        // when nothing is selected.
                        var comboBox = new ComboBox { Width = 200, ItemsSource = setting.Options, SelectedItem = setting.Value?.ToString() ?? setting.Default?.ToString() };
                        comboBox.SelectionChanged += (s, e) => setting.Value = ((ComboBox)s).SelectedItem?.ToString();
                        inputControl = comboBox;
                        break;

                    case "list":
                        // Vertical stack rebuilt by RefreshItemsPanel, one row per entry in
                        // setting.Options.
                        var itemsPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 5) };

                        // A PackIcon serves as the add button, responding to MouseDown.
                        var addButton = new PackIcon
                        {
                            Kind = PackIconKind.PlusThick,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(5, 0, 0, 0),
                            Cursor = Cursors.Hand, 
                            Background = Brushes.Transparent
                        };

                        addButton.MouseDown += (s, e) =>
                        {
                            // A new entry starts from Default's text, or empty when there is no
                            // default.
                            if (setting.Default != null)
                                setting.Options.Add(setting.Default.ToString());
                            else 
                                setting.Options.Add(string.Empty);

                            // For LiveLink, the entry just appended, the last one, is registered
                            // as a static endpoint straight away.
                            if (category == "LiveLink")
                            {
                                LiveLinkPlugin? liveLinkPlugin = Project.Instance.GetPlugin<LiveLinkPlugin>();
                                if (liveLinkPlugin != null)
                                {
                                    liveLinkPlugin.AddStaticEndpoint(setting.Options[setting.Options.Count - 1]);
                                }
                            }

                            // Value receives a copy of Options made by ToList, so it holds a
                            // separate list rather than the same instance.
                            setting.Value = setting.Options.ToList();
                            RefreshItemsPanel();
                        };

                        // Rebuilds every row from setting.Options. It is called after each add and
                        // delete so each row's index matches the list again.
                        void RefreshItemsPanel()
                        {
                            itemsPanel.Children.Clear();
                            for (int i = 0; i < setting.Options.Count; i++)
                            {
                                // The for loop's i is one variable shared by all iterations, so
                                // lambdas capturing it would all see the final count. Copying it
                                // gives each row its own index.
                                int currentIndex = i;
                                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                                var textBox = new TextBox { Text = setting.Options[i], Width = 140, Margin = new Thickness(0, 0, 5, 0) };
                                // Each edit writes the entry back and copies the whole list into
                                // Value again.
                                textBox.TextChanged += (s, e) =>
                                {
                                    setting.Options[currentIndex] = textBox.Text;
                                    setting.Value = setting.Options.ToList();
                                };

                                textBox.GotFocus += (s, e) => originalText = textBox.Text;
                                // For LiveLink, a changed entry swaps endpoints: the old text is
                                // removed unless it was empty, then the new text is added. For
                                // example, editing "a" to "b" removes "a" and adds "b".
                                textBox.LostFocus += (s, e) => { if (textBox.Text != originalText && category == "LiveLink") {
                                        LiveLinkPlugin? liveLinkPlugin = Project.Instance.GetPlugin<LiveLinkPlugin>();
                                        if (liveLinkPlugin != null)
                                        {
                                            if (originalText != string.Empty) 
                                                liveLinkPlugin.RemoveStaticEndpoint(originalText);
                                            liveLinkPlugin.AddStaticEndpoint(textBox.Text);
                                        } 
                                    } 
                                };

                                var deleteButton = new PackIcon
                                {
                                    Kind = PackIconKind.DeleteForeverOutline,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(5, 0, 0, 0),
                                    Cursor = Cursors.Hand,
                                    Background = Brushes.Transparent
                                };
                                deleteButton.MouseDown += (s, e) =>
                                {
                                    // The range check skips a row whose index no longer fits the
                                    // list.
                                    if (currentIndex >= 0 && currentIndex < setting.Options.Count)
                                    {
                                        if (category == "LiveLink")
                                        {
                                            LiveLinkPlugin? liveLinkPlugin = Project.Instance.GetPlugin<LiveLinkPlugin>();
                                            if (liveLinkPlugin != null)
                                            {
                                                liveLinkPlugin.RemoveStaticEndpoint(setting.Options[currentIndex]);
                                            }
                                        }
                                        // The refresh after removal renumbers the rows: deleting
                                        // index 1 of three entries leaves two rows with indices 0
                                        // and 1.
                                        setting.Options.RemoveAt(currentIndex);
                                        setting.Value = setting.Options.ToList();
                                        RefreshItemsPanel();
                                    }
                                };

                                panel.Children.Add(textBox);
                                panel.Children.Add(deleteButton);
                                itemsPanel.Children.Add(panel);
                            }
                        }

                        // This must run before the first RefreshItemsPanel, which reads
                        // Options.Count; the button handlers read Options only on later clicks.
                        if (setting.Options == null)
                        {
                            setting.Options = new List<string>();
                        }

                        RefreshItemsPanel();

                        var listPanel = new StackPanel();
                        listPanel.Children.Add(itemsPanel);
                        listPanel.Children.Add(addButton);
                        inputControl = listPanel;
                        break;
                }
            }
            return inputControl;
        }

        private bool HasValue(Dictionary<string, Setting> settings)
        {
            // Recursive: true when any setting has a non-empty value or any nested properties
            // contain one. An empty dictionary gives false.
            return settings.Any(setting => (setting.Value.Value != null && !string.IsNullOrEmpty(setting.Value.Value.ToString())) ||
                                               (setting.Value.Properties != null && HasValue(setting.Value.Properties)));
        }

        private bool IsTextNumeric(string text)
        {
            // Integer-only check: "42" gives true, while "4.2" and "" give false.
            return Int32.TryParse(text, out int _);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved before the comparison, which only decides whether the plugin is
            // reloaded.
            Project.Instance.settings.Save();
            // Serializes the current, possibly edited, Motion Capture category to compare with the
            // first-visit snapshot.
            string? newmocap_settings = JsonConvert.SerializeObject(Project.Instance.settings.Categories["Motion Capture"]);
            if (newmocap_settings != mocap_settings)
            {

                Plugin? mocapplugin = Project.Instance.GetPlugin<OmniViewCapture>();
                if (mocapplugin != null)
                {
                    // A changed capture category restarts the OmniViewCapture plugin: unload,
                    // load, and Configure(null) only when Load returns true. If the plugin is
                    // absent, nothing restarts.
                    mocapplugin.Unload();
                    if (mocapplugin.Load())
                    {
                        mocapplugin.Configure(null);
                    }
                }
            }
            Close();
        }
        /// <summary>
        /// The number editor's PreviewTextInput calls this to accept or reject each keystroke
        /// against the text it would produce.
        /// </summary>
        internal static bool IsNumericInput(string text)
        {
            // Empty text, or "-" alone, counts as valid so the field can be cleared or a negative
            // number started while typing.
            if (string.IsNullOrEmpty(text) || text == "-") return true;

            // Allow only one decimal point
            if (text.Count(c => c == '.') > 1)
                return false;

            // Handle the case where the text ends in a decimal point
            if (text.EndsWith("."))
            {
                // Appending "0" turns a trailing point into a whole number, so "." becomes ".0"
                // and "-." becomes "-.0". Both parse, which lets a user type the point before any
                // digits.
                text += "0";
            }

            // Anything float.TryParse rejects, such as letters, is refused.
            return float.TryParse(text, out _);
        }
    }
}
