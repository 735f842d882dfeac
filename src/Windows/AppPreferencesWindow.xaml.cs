/*
 * Builds the preferences window at runtime from the shared AppSettings categories. Choosing a
 * category rebuilds the panel with one bordered row per user-visible setting, and the setting's
 * Type picks the input control. Control handlers write straight into the shared Setting objects
 * and then call OnEdited. OnEdited compares a JSON snapshot of every category with
 * _currentSettings, and only when they differ does it save and broadcast "AppPrefChanged" through
 * the Mediator. Button rows send named Mediator requests, and the constructor listens for
 * "OptimizeModels" while the window is open.
 */
using Newtonsoft.Json;
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace CalvaVo.Windows
{
    public partial class AppPreferencesWindow : Window
    {

        /// <summary>
        /// Baseline JSON of all categories, taken when a category is selected and refreshed on each
        /// detected change. If an integer box loses focus with its number unchanged, the JSON
        /// matches, so nothing is saved or broadcast.
        /// </summary>
        private string _currentSettings = "";

        public AppPreferencesWindow()
        {
            InitializeComponent();
            PopulateCategories();

            // Runs when a "button" setting whose Default is "OptimizeModels" is clicked; the
            // settings were already saved by that click. It is unregistered when this window
            // closes, so one click runs it once.
            Action<object> optimizeModels = (object data) =>
            {
                var oview = Project.Instance.GetPlugin<OmniViewCapture>();
                if (oview == null)
                    return;

                int iCams = Convert.ToInt32(AppSettings.Instance.Categories["AI Profile"]["Cameras"].Value);
                int iActors = Convert.ToInt32(AppSettings.Instance.Categories["AI Profile"]["Actors"].Value);

                // The plugin is left alone and the window stays open when fewer than two cameras
                // or no actors are configured.
                if(iCams < 2 || iActors < 1)
                    return;
                
                // The plugin is unloaded and loaded again before optimizing.
                // ConfigureAndOptimizeModels runs only when Load reports success, but the window
                // closes in both cases.
                oview.Unload();
                if (oview.Load())
                {                    
                    oview.ConfigureAndOptimizeModels(iCams, iActors);
                }                
                this.Close();
            };
            // The same delegate instance goes to both Register and Unregister so the removal can
            // match it.
            Mediator.Instance.Register("OptimizeModels", optimizeModels);
            Closed += (s, e) => Mediator.Instance.Unregister("OptimizeModels", optimizeModels);
        }

        /// <summary>
        /// Load Categories in to UI
        /// </summary>
        private void PopulateCategories()
        {
            
            // Categories appear in the dictionary's key order. With no categories nothing is
            // selected and the settings panel stays empty.
            var categories = AppSettings.Instance.Categories.Keys.ToList();
            CategoryList.ItemsSource = categories;
            if (categories.Any())
                CategoryList.SelectedItem = categories.First();
        }


        /// <summary>
        /// Handle selection changes in the category list and update settings UI accordingly
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs  e)
        {
            
            // A selection that is not a string, or a category that no longer exists, leaves the
            // previous rows in place. The snapshot below is still retaken in that case.
            if (CategoryList.SelectedItem is string selectedCategory && AppSettings.Instance.Categories.TryGetValue(selectedCategory, out var settings))
                GenerateUI(settings);            
            // Resets the OnEdited baseline to every category's current in-memory state, including
            // text edits not yet saved.
            _currentSettings = JsonConvert.SerializeObject(AppSettings.Instance.Categories);
        }


        /// <summary>
        /// Dynamically generate UI controls for settings based on their types
        /// </summary>
        /// <param name="settings"></param>
        private void GenerateUI(Dictionary<string, Setting> settings)
        {
            // Every switch rebuilds all rows from scratch, so each control starts from the
            // Setting's current Value.
            SettingsPanel.Items.Clear();
            foreach (var setting in settings)
            {

                //omit settings with neither a value nor a default; a cleared text keeps its row
                if (string.IsNullOrEmpty((setting.Value.Value ?? setting.Value.Default)?.ToString()))
                    continue;

                //check hidden setting
                if (!setting.Value.User)
                    continue;
                
                // Two columns: a fixed 100-pixel label column and a star column for the input. An
                // API-key row adds a third 120-pixel column for its button.
                Grid stackPanel = new() {
                    Margin = new Thickness(0, 5, 0, 0) 
                };

                stackPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                stackPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TextBlock label = new() {
                    Text = setting.Value.Label, 
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.ToolTip = setting.Value.Description;

                Grid.SetColumn(label, 0);
                stackPanel.Children.Add(label);

                UIElement? input = null;

                // A Type not matched below leaves input null, so the row shows only its label.
                switch (setting.Value.Type)
                {
                    
                    case "text":
                        TextBox textBox = new TextBox { 
                            Text = setting.Value.Value?.ToString() ?? string.Empty,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        // Typing writes Value at once, and empty text becomes null. It does not
                        // call OnEdited, so the text is saved only by Save, by Activate, by a
                        // button row, or by a later edit that changes the snapshot.
                        textBox.TextChanged += (s, e) => setting.Value.Value = string.IsNullOrEmpty(((TextBox)s).Text) ? null : ((TextBox)s).Text;                        

                        // The Activate button is attached by matching the Label text, not the
                        // Type.
                        if(setting.Value.Label == "API Key")
                        {
                            stackPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                            var button = new Button
                            {
                                Content = "Activate",
                                Width = 80,
                                Height = 30,
                                FontSize = 12,
                                Margin = new Thickness(5),
                                HorizontalAlignment = HorizontalAlignment.Right,
                                BorderThickness = new Thickness(0),
                            };
                            // Use resource lookup to get the button style if defined in XAML
                            if (TryFindResource("MaterialDesign.Brush.Primary.Dark") is Brush btnFore)
                                button.Foreground = btnFore;

                            if (TryFindResource("MaterialDesign.Brush.Primary.Light") is Brush btnBack)
                                button.Background = btnBack;
                            
                            // Shows the spinner while the "ApiKey" notification is awaited with
                            // this setting. OnEdited then saves if anything differs from the
                            // baseline, which includes the key typed in the box.
                            button.Click += async (s, e) => {
                                spinner.Loading(true);
                                await Mediator.Instance.NotifyAsync("ApiKey",setting.Value);
                                spinner.Loading(false);
                                OnEdited(setting.Value);
                            };
                            Grid.SetColumn(button, 2);
                            stackPanel.Children.Add(button);
                        }
                        input = textBox;
                        break;

                    case "label":
                        // The "Version" row is overwritten with the running application's version
                        // each time the panel is built.
                        if (setting.Value.Label == "Version")
                            setting.Value.Value = Utilities.Utilities.GetAppVersion();

                            Label valueLabel = new Label { 
                            Content = setting.Value.Value?.ToString() ?? string.Empty,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        input = valueLabel;
                        break;

                    // A non-bool value shows as unchecked.
                    case "bool":
                        CheckBox checkBox = new CheckBox { 
                            IsChecked = setting.Value.Value as bool? ?? false,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        checkBox.Click += (s, e) =>
                        {
                            // The new state is written before OnEdited so the snapshot comparison
                            // sees it.
                            setting.Value.Value = checkBox.IsChecked == true;
                            OnEdited(setting.Value);
                        };
                        input = checkBox;
                       
                        break;

                    case "integer":
                        // Shows Value, or Default when Value is null.
                        TextBox? intBox = new TextBox{Text = setting.Value.Value?.ToString() ?? setting.Value.Default?.ToString()};
                        intBox.PreviewTextInput += (sender, e) =>
                        {
                            // Each typed chunk must be all char.IsNumber, so '-' and '.' are
                            // rejected and only non-negative whole numbers can be typed.
                            e.Handled = !e.Text.All(cc => char.IsNumber(cc));
                            OnPreviewTextInput(e);
                        };
                        // Value changes only when the text parses as an int. For "" or an
                        // overflowing "99999999999", Value keeps its old number and the box keeps
                        // the text.
                        intBox.LostFocus += (s, e) =>
                        {
                            //validate integer
                            if (intBox != null && int.TryParse(intBox.Text, out int intValue))
                            {
                                setting.Value.Value = intValue;
                                OnEdited(setting.Value);
                            }
                        };
                        input = intBox;
                        break;

                    case "number":
                        TextBox? floatBox = new TextBox { Text = setting.Value.Value?.ToString() ?? setting.Value.Default?.ToString() };
                        floatBox.PreviewTextInput += (s, e) =>
                        {
                            TextBox textBox = (TextBox)s;
                            // The text is checked as it would read after insertion at the caret.
                            // With "1.5" and the caret at the end, typing "." gives "1.5.", which
                            // has two points and is rejected.
                            string fullText = textBox.Text.Insert(textBox.CaretIndex, e.Text);
                            e.Handled = !IsNumeric(fullText);
                        };
                        // Pasted text gets the same caret-insertion check, and a paste with no
                        // text format is cancelled.
                        DataObject.AddPastingHandler(floatBox, (s, e) =>
                        {
                            if (e.DataObject.GetDataPresent(DataFormats.Text))
                            {
                                string pastedText = (string)e.DataObject.GetData(DataFormats.Text);
                                TextBox textBox = (TextBox)s;
                                string fullText = textBox.Text.Insert(textBox.CaretIndex, pastedText);

                                if (!IsNumeric(fullText))
                                {
                                    e.CancelCommand();
                                }
                            }
                            else
                            {
                                e.CancelCommand();
                            }
                        });
                        floatBox.PreviewKeyDown += (s, e) =>
                        {
                            // Spaces are blocked at the key level, since this box relies on
                            // PreviewTextInput and the paste check for everything else.
                            if (e.Key == Key.Space)
                                e.Handled = true;
                        };

                        floatBox.LostFocus += (s, e) =>
                        {
                            TextBox textBox = (TextBox)s;

                            // Empty text, a lone "." or a lone "-" (all accepted while typing)
                            // falls through to the reset below.
                            if (!string.IsNullOrEmpty(textBox.Text) && textBox.Text != "." && textBox.Text != "-")
                            {
                                // A trailing point from typing parses here: "3." becomes 3.
                                if (float.TryParse(textBox.Text, out float floatValue))
                                {
                                    setting.Value.Value = floatValue;
                                }
                                else
                                {
                                    // Unparseable text is replaced by Default, or "0" when there
                                    // is none, and Value is set from that text.
                                    textBox.Text = setting.Value.Default?.ToString() ?? "0"; // Reset to original
                                    setting.Value.Value = float.Parse(textBox.Text);
                                }
                            }
                            else
                            {
                                textBox.Text = setting.Value.Default?.ToString() ?? "0"; // Reset if empty or invalid
                                setting.Value.Value = float.Parse(textBox.Text);
                            }
                            // Runs in every branch, so a reset to Default is also saved when it
                            // changes the snapshot.
                            OnEdited(setting.Value);
                        };


                        input = floatBox;
                        break;

                    case "dropdown":
                        // A Value not among Options, including null, is replaced by Default before
                        // the box is built. This correction is only in memory until a later save.
                        if(!setting.Value.Options.Contains(setting.Value.Value?.ToString()))
                        {
                            setting.Value.Value = setting.Value.Default;
                        }
                        ComboBox? comboBox = new ComboBox { 
                            ItemsSource = setting.Value.Options, 
                            SelectedItem = setting.Value.Value?.ToString(),
                            Margin = new Thickness(5, 0, 0, 0)                            
                        };
                        comboBox.SelectionChanged += (s, e) =>{
                            // If the selection is cleared, Value falls back to Default's string.
                            setting.Value.Value = comboBox.SelectedItem?.ToString() ?? setting.Value.Default?.ToString();
                            OnEdited(setting.Value);
                        };

                        input = comboBox;
                        break;
                    
                    case "button":
                        var messageButton = new Button {
                            Content = setting.Value.Label,                            
                            Margin = new Thickness(0, 0, 0, 0),
                            Width = 200,
                            Height = 30,
                            Foreground = TryFindResource("MaterialDesign.Brush.Primary.Light") as Brush,
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        messageButton.Click += (s, e) => {
                            
                            // Saves first so the receiver sees persisted settings. The message
                            // name is the setting's Default, and the payload is the whole category
                            // dictionary, not the single setting.
                            AppSettings.Instance.Save();
                            Mediator.Instance.Notify(setting.Value.Default!.ToString()!,settings);//send request and setting
                        };                        
                        input = messageButton;
                        // Button rows hide their label and let the button span both columns.
                        Grid.SetColumnSpan(input, 2);
                        label.Visibility = Visibility.Collapsed;
                        break;                        
                }

                if (input != null)
                {
                    // With the label collapsed the input takes column 0. Otherwise it sits beside
                    // the label in column 1.
                    if (label.Visibility == Visibility.Collapsed)
                        Grid.SetColumn(input, 0);
                    else
                        Grid.SetColumn(input, 1);

                    stackPanel.Children.Add(input);
                }

                // Each row is wrapped in a rounded border. The faint primary brush is applied when
                // the resource exists.
                Border container = new()
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(15),
                    Margin = new Thickness(10, 10, 10, 10),
                    Padding = new Thickness(15)
                };
                // Use resource lookup to get the background style if defined in XAML
                if (TryFindResource("MaterialDesign.Brush.Primary.Faint") is Brush backColor)
                    container.Background = backColor;

                container.MinHeight = 60;                
                container.Child = stackPanel;
                SettingsPanel.Items.Add(container);
            }
        }

        


        /// <summary>
        /// Accepts partial input so typing can go on. "" and "-" pass, "1.2.3" fails, "3." is tried
        /// as "3.0", and "." becomes ".0", which parses. That is why LostFocus treats a lone "."
        /// separately.
        /// </summary>
        internal static bool IsNumeric(string text)
        {
            if (string.IsNullOrEmpty(text))
                return true; // Allow empty text while typing

            // Allow only digits, one optional decimal point, and leading minus
            if (text == "-") return true;
            if (text.Count(c => c == '.') > 1) return false;
            if (text.EndsWith(".")) text += "0"; // Prevent issues while typing

            return float.TryParse(text, out _);
        }


        /// <summary>
        /// Writes all in-memory values, including text edits that OnEdited never saw, then closes.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            AppSettings.Instance.Save(); 
            Close();
        }

        /// <summary>
        /// Save settings if changed 
        /// </summary>
        /// <param name="setting"></param>
        private void OnEdited(Setting setting)
        {

            // The comparison covers every category, not just the edited setting. So a change made
            // elsewhere, such as a typed text, can trigger the save here.
            string currentSettings = JsonConvert.SerializeObject(AppSettings.Instance.Categories);
            if(_currentSettings != currentSettings)
            {
                _currentSettings = currentSettings;
                AppSettings.Instance.Save();

                // Listeners receive only the setting passed in, even when the save included other
                // changes.
                Mediator.Instance.Notify("AppPrefChanged", setting);//send setting
            }
            
        }       

    }
}
