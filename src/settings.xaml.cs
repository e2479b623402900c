/*
 * A WPF settings window that mirrors the application's persisted user settings. The constructor
 * copies each stored value into its checkbox, text box, language item or dither radio button.
 * After that, every change handler writes one value back and saves at once, so there is no apply
 * or cancel step. All handlers share one static settings object. A language change also switches
 * the culture through MainWindow and relabels the controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MGEN_APP.Properties;

namespace MGEN_APP
{
    /// <summary>
    /// Interaction logic for settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// This is the same instance as Properties.Settings.Default, and it is internal static, so
        /// any value saved here is visible to other code in the assembly that reads that default
        /// instance.
        /// </summary>
        internal static MGEN_APP.Properties.Settings _UserSettings = MGEN_APP.Properties.Settings.Default;
    
        public Settings()
        {
            InitializeComponent();
            // Assigning IsChecked raises the Checked or Unchecked routed event. If handlers are
            // attached, they run now and save the value they were just given, which leaves the
            // settings unchanged.
            cbShowLogWindowOnStartUp.IsChecked = _UserSettings.ShowLogWindowOnStartUp;
            cbAutoConnectMgenAtStartUp.IsChecked = _UserSettings.AutoConnectMgenAtStartUp;
            cbAutoConnectMgenWhenAttached.IsChecked = _UserSettings.AutoConnectMgenWhenAttached;
            cbReconnectMgenWhenConnectionIsLost.IsChecked = _UserSettings.ReconnectMgenWhenConnectionIsLost;
            cbDithering.IsChecked = _UserSettings.Dithering;
            txtDitherAfterNExposures.Text = _UserSettings.DitherAfterNExposures;
            cbAutoConnectMaxImCamera.IsChecked = _UserSettings.AutoConnectMaxImCamera;
            cbAutomaticGuiderCalibration.IsChecked = _UserSettings.AutomaticGuiderCalibration;

            // Item names use underscores, such as "en_US", because an x:Name cannot contain a
            // hyphen. Language_SelectionChanged turns the name into a culture name. If no item
            // name matches the stored language, nothing is selected.
            foreach (ComboBoxItem item in AppLanguage.Items)
            {
                if (item.Name == _UserSettings.Language)
                {
                    item.IsSelected = true;
                }
            }

            // Codes: 0 dithers after each exposure, 1 after N exposures, 2 after each filter
            // change. These are the same values the radio handlers below store. Any other stored
            // value falls back to each exposure.
            switch (_UserSettings.DitherSettings)
            {
                case 0:
                {
                    rbDitherAfterEachExposure.IsChecked = true;
                    break;
                }

                case 1:
                {
                    rbDitherAfterNExposures.IsChecked = true;
                    break;
                }

                case 2:
                {
                    rbDitherAfterEachFilterChange.IsChecked = true;
                    break;
                }

                default:
                {
                    rbDitherAfterEachExposure.IsChecked = true;
                    break;
                }
            }

        }

        /// <summary>
        /// Hiding keeps the instance, so it can be shown again. A closed WPF window cannot be
        /// reopened.
        /// </summary>
        private void Button_Close(object sender, RoutedEventArgs e)
        {
            Hide();           
        }

        private void Grid_Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove moves the window only while the left mouse button is held; it throws when
            // the left button is not pressed.
            DragMove();
        }

        private void CbShowLogWindowOnStartUp_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.ShowLogWindowOnStartUp = true;
            _UserSettings.Save();
        }

        private void CbShowLogWindowOnStartUp_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.ShowLogWindowOnStartUp = false;
            _UserSettings.Save();
        }

        /// <summary>
        /// Keeps the box a whole number of at least 1. For example, "a0b" keeps "0", which becomes
        /// 1; "007" becomes "7". Writing Text raises TextChanged once more. That pass produces the
        /// same string, so no further change event follows.
        /// </summary>
        private void TxtDitherAfterNExposures_TextChanged(object sender, TextChangedEventArgs e)
        {
            string input = txtDitherAfterNExposures.Text;
            string output = "";
            foreach (char c in input)
            {
                if (c >= '0' && c <= '9')
                {
                    output += c;
                }
            }
            if (output.Length > 0)
            {
                // More digits than an int holds give the largest count.
                int value;
                if (!int.TryParse(output, out value))
                    value = int.MaxValue;
                if (value == 0)
                {
                    value = 1;
                }
                txtDitherAfterNExposures.Text = value.ToString();
            }
            else
            {
                // If the user clears the box or types no digits, it is reset to 1, so the stored
                // count is never empty.
                txtDitherAfterNExposures.Text = "1";
            }
            // This is stored as text, the form the constructor reads back into the box.
            _UserSettings.DitherAfterNExposures = txtDitherAfterNExposures.Text;
            _UserSettings.Save();
        }

        /// <summary>
        /// The main-row digit keys D0 to D9 pass through, and every other key is marked handled.
        /// Text that reaches the box by other routes is still filtered by TextChanged.
        /// </summary>
        private void TxtDitherAfterNExposures_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.D0 || e.Key == Key.D1 || e.Key == Key.D2 || e.Key == Key.D3 || e.Key == Key.D4 || e.Key == Key.D5
                || e.Key == Key.D6 || e.Key == Key.D7 || e.Key == Key.D8 || e.Key == Key.D9)
                e.Handled = false;
            else
                e.Handled = true;
        }

        private void CbAutoConnectMgenAtStartUp_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutoConnectMgenAtStartUp = true;
            _UserSettings.Save();
        }

        private void CbAutoConnectMgenAtStartUp_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutoConnectMgenAtStartUp = false;
            _UserSettings.Save();
        }

        private void CbAutoConnectMgenWhenAttached_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutoConnectMgenWhenAttached = true;
            _UserSettings.Save();
        }

        private void CbAutoConnectMgenWhenAttached_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutoConnectMgenWhenAttached = false;
            _UserSettings.Save();
        }

        private void CbReconnectMgenWhenConnectionIsLost_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.ReconnectMgenWhenConnectionIsLost = true;
            _UserSettings.Save();
        }

        private void CbReconnectMgenWhenConnectionIsLost_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.ReconnectMgenWhenConnectionIsLost = false;
            _UserSettings.Save();
        }

        private void RbDitherAfterNExposures_Checked(object sender, RoutedEventArgs e)
        {
            // Radio buttons in a group uncheck each other, so only the Checked events are handled.
            // The newly checked button's code replaces the old one.
            _UserSettings.DitherSettings = 1;
            _UserSettings.Save();
        }

        private void RbDitherAfterEachExposure_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.DitherSettings = 0;
            _UserSettings.Save();
        }

        private void RbDitherAfterEachFilterChange_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.DitherSettings = 2;
            _UserSettings.Save();
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The order matters. The name is saved first. Then "en_US" becomes "en-US" for the
            // culture switch, and UpdateLanguage runs last, so the labels are read after the
            // switch.
            _UserSettings.Language = ((ComboBoxItem)AppLanguage.SelectedItem).Name;
            _UserSettings.Save();
            MainWindow.SetCultureInfo(_UserSettings.Language.Replace("_", "-"));
            UpdateLanguage();
        }

        private void CbDithering_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.Dithering = true;
            _UserSettings.Save();
        }

        private void CbDithering_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.Dithering = false;
            _UserSettings.Save();
        }

        /// <summary>
        /// This relabels only the label, checkboxes and radio buttons listed here. The dither-count
        /// text box shows a number and gets no label. A new captioned control must be added here,
        /// or it keeps the old language until the window is rebuilt.
        /// </summary>
        private void UpdateLanguage()
        {
            lblLanguage.Content = Strings.Settings_Label_Language;
            cbShowLogWindowOnStartUp.Content = Strings.Settings_ShowLogWindowOnStartup;
            cbAutoConnectMgenAtStartUp.Content = Strings.Settings_AutoConnectMgenAtStartUp;
            cbAutoConnectMgenWhenAttached.Content = Strings.Settings_AutoConnectMgenWhenAttached;
            cbReconnectMgenWhenConnectionIsLost.Content = Strings.Settings_ReconnectMgenWhenConnectionIsLost;
            cbDithering.Content = Strings.Settings_Dithering;
            rbDitherAfterEachExposure.Content = Strings.Settings_DitherAfterEachExposure;
            rbDitherAfterNExposures.Content = Strings.Settings_DitherAfterNExposures;
            rbDitherAfterEachFilterChange.Content = Strings.Settings_DitherAfterEachFilterChange;
            cbAutoConnectMaxImCamera.Content = Strings.Settings_AutoConnectMaxImCamera;
            cbAutomaticGuiderCalibration.Content = Strings.Settings_AutomaticGuiderCalibration;
        }

        private void CbAutoConnectMaxImCamera_Checked(object sender, RoutedEventArgs e)
        {
            // Like the other checkbox handlers, this saves on every toggle, so the setting
            // persists even if the window is only hidden.
            _UserSettings.AutoConnectMaxImCamera = true;
            _UserSettings.Save();
        }

        private void CbAutoConnectMaxImCamera_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutoConnectMaxImCamera = false;
            _UserSettings.Save();
        }

        private void CbAutomaticGuiderCalibration_Checked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutomaticGuiderCalibration = true;
            _UserSettings.Save();
        }

        private void CbAutomaticGuiderCalibration_Unchecked(object sender, RoutedEventArgs e)
        {
            _UserSettings.AutomaticGuiderCalibration = false;
            _UserSettings.Save();
        }
    }
}
