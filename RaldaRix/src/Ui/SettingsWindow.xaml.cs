/*
 * Edits the user's preferences in a dialog. The constructor loads stored values from
 * PreferencesService into the controls, clamping or defaulting any that are missing or out of
 * range, and the Save button writes them back and persists them. Sliders keep their text labels in
 * step through ValueChanged handlers. The SettingsClosed event reports the outcome to whoever
 * opened the window, with true only after a successful save. _isClosing stops a close started by
 * Save or Cancel from raising the event a second time in the Closing handler.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RaldaRix.Services;

namespace RaldaRix.Ui
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Profile read in LoadSettings; it may be a fresh default UserProfile if the service could
        /// not supply one.
        /// </summary>
        private UserProfile? _profile;
        /// <summary>
        /// Set before Close() by Save and Cancel so the Closing handler knows SettingsClosed has
        /// already been raised.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// The argument is true when settings were saved, and false for Cancel or any other close.
        /// </summary>
        public event EventHandler<bool>? SettingsClosed;

        public SettingsWindow()
        {
            InitializeComponent();
            // LoadSettings runs before the ValueChanged handlers are attached, so it sets the
            // labels itself.
            LoadSettings();
            
            // Bind slider value change
            TypingDelaySlider.ValueChanged += (s, e) => 
            {
                // Truncates to whole milliseconds, e.g. 37.8 shows as 37.
                TypingDelayLabel.Text = ((int)TypingDelaySlider.Value).ToString();
            };
            
            // Bind tolerance slider value change
            ToleranceSlider.ValueChanged += (s, e) => 
            {
                ToleranceLabel.Text = ToleranceSlider.Value.ToString("F1");
            };
            
            Loaded += SettingsWindow_Loaded;
            Closing += SettingsWindow_Closing;
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Brings the dialog to the foreground and gives it keyboard focus once it is shown.
            Activate();
            Focus();
        }

        private void LoadSettings()
        {
            try
            {
                // If no profile exists yet, the service is initialised with the "default" profile
                // and queried again; if that throws, a blank UserProfile is used so the controls
                // can still be filled.
                _profile = PreferencesService.GetProfile();
                if (_profile == null)
                {
                    try
                    {
                        PreferencesService.Initialize("default");
                        _profile = PreferencesService.GetProfile();
                    }
                    catch
                    {
                        _profile = new UserProfile();
                    }
                }

                // Load typing speed (AutoCAD command pacing delay)
                TypingDelaySlider.Value = Math.Max(10, Math.Min(500, _profile.CursorPacingMs));
                // The slider value was clamped to 10–500 just above, so a stored 800 becomes 500
                // and a stored 5 becomes 10. The label is set directly because no ValueChanged
                // handler is attached yet.
                TypingDelayLabel.Text = ((int)TypingDelaySlider.Value).ToString();

                // Load units
                UnitsCombo.SelectedIndex = _profile.Units switch
                {
                    "mm" => 0,
                    "cm" => 1,
                    "m" => 2,
                    _ => 0 // Default to mm
                };

                // Load preferred layer
                PreferredLayerBox.Text = _profile.PreferredLayer ?? "AI_GEOM";

                // Load wall thickness
                if (_profile.DefaultWallThicknessMm.HasValue)
                {
                    // Invariant culture keeps the decimal point a dot, matching the invariant
                    // parse in SaveButton_Click; e.g. 150 is shown as 150.0. A missing value
                    // leaves the box empty, which Save turns back into null.
                    WallThicknessBox.Text = _profile.DefaultWallThicknessMm.Value.ToString("F1", CultureInfo.InvariantCulture);
                }
                else
                {
                    WallThicknessBox.Text = "";
                }

                // Load tolerance
                if (double.TryParse(PreferencesService.GetKv("default_tolerance", "0.6"), NumberStyles.Float, CultureInfo.InvariantCulture, out double tolerance))
                {
                    // Tolerance is a string in the key-value store, defaulting to "0.6". A parsed
                    // value is clamped to 0–1, and unparsable text falls back to 0.6 below.
                    ToleranceSlider.Value = Math.Max(0, Math.Min(1, tolerance));
                }
                else
                {
                    ToleranceSlider.Value = 0.6;
                }
                ToleranceLabel.Text = ToleranceSlider.Value.ToString("F1");

                // Load learning opt-out
                LearningOptOut.IsChecked = bool.TryParse(PreferencesService.GetKv("learning_opt_out", "False"), out bool optOut) && optOut;
                
                // Load transcript storage setting
                StoreTranscripts.IsChecked = PreferencesService.StoreTranscripts();
            }
            catch (Exception ex)
            {
                // A failure here stops loading, so controls not yet filled keep their current
                // values; the window still opens after the warning.
                MessageBox.Show($"Error loading settings: {ex.Message}", "Settings Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save typing speed (AutoCAD command pacing delay)
                CursorSimulator.DefaultDelayMs = (int)TypingDelaySlider.Value;
                // The delay is set on CursorSimulator directly as well as stored in preferences.
                PreferencesService.SetCursorPacingMs((int)TypingDelaySlider.Value);

                // Save units
                string units = "mm";
                // Units come from the selected item's Tag string; with no selection or a
                // non-string Tag, "mm" is saved.
                if (UnitsCombo.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string tag)
                {
                    units = tag;
                }
                PreferencesService.SetUnits(units);

                // Save preferred layer
                string preferredLayer = PreferredLayerBox.Text?.Trim();
                // A blank or whitespace-only layer name leaves the stored layer unchanged rather
                // than clearing it.
                if (!string.IsNullOrWhiteSpace(preferredLayer))
                {
                    PreferencesService.SetPreferredLayer(preferredLayer);
                }

                // Save wall thickness
                if (string.IsNullOrWhiteSpace(WallThicknessBox.Text))
                {
                    // An empty box clears the default thickness.
                    PreferencesService.SetDefaultWallThickness(null);
                }
                else if (double.TryParse(WallThicknessBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double thickness))
                {
                    // Both bounds are exclusive, so 0 and 10000 are rejected while 0.5 and 9999.9
                    // pass.
                    if (thickness > 0 && thickness < 10000)
                    {
                        PreferencesService.SetDefaultWallThickness(thickness);
                    }
                    else
                    {
                        MessageBox.Show("Wall thickness must be between 0 and 10000 mm.", 
                            "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Returning here skips the remaining setters, Save() and Close(), so the
                        // dialog stays open; values set above this point have already been passed
                        // to PreferencesService.
                        return;
                    }
                }
                else
                {
                    // Parsing uses invariant culture without thousands separators, so text such as
                    // "2,5" or "1,000" fails and lands here.
                    MessageBox.Show("Invalid wall thickness value. Please enter a number or leave empty.", 
                        "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Save tolerance
                PreferencesService.SetKv("default_tolerance", ToleranceSlider.Value.ToString("F1", CultureInfo.InvariantCulture));

                // Save learning opt-out
                bool learningOptOut = LearningOptOut.IsChecked == true;
                // Tolerance is stored above with one decimal in invariant culture, matching how
                // LoadSettings parses it. The opt-out flag is stored as bool.ToString(), which
                // bool.TryParse reads back.
                PreferencesService.SetKv("learning_opt_out", learningOptOut.ToString());
                
                // Save transcript storage setting
                PreferencesService.SetStoreTranscripts(StoreTranscripts.IsChecked == true);

                // Persists everything set above; the window closes with a true result only after
                // this call succeeds.
                PreferencesService.Save();

                // The flag is set before Close() so SettingsWindow_Closing does not also raise
                // SettingsClosed with false.
                _isClosing = true;
                SettingsClosed?.Invoke(this, true);
                Close();
            }
            catch (Exception ex)
            {
                // A failure in any setter or in Save() keeps the window open so the user can
                // retry.
                MessageBox.Show($"Error saving settings: {ex.Message}", "Save Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _isClosing = true;
            SettingsClosed?.Invoke(this, false);
            Close();
        }

        /// <summary>
        /// Covers closes not started by Save or Cancel, such as the title-bar close button, and
        /// reports them as not saved.
        /// </summary>
        private void SettingsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isClosing)
            {
                SettingsClosed?.Invoke(this, false);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _isClosing = true;
            base.OnClosed(e);
        }
    }
}
