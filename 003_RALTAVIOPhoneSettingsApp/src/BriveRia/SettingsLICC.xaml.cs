/*
 * Binds the LICC settings window to stored keys. On load, the server, port and two flags are read
 * through MPF.GetKey, and each edit writes its key straight back through MPF.SetKey. The change
 * handlers can serve several controls and choose the key by the control's Name, so a control whose
 * name matches no case is ignored. Checkbox values are stored as the strings "1" and "0".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Management;
using System.Data.SqlClient;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsLICC.xaml
    /// </summary>
    public partial class SettingsLICC : Window
    {
        public SettingsLICC()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loadValues();
        }

        private void loadValues()
        {
            setTextBox(ref setServer, "LICCServer");
            setTextBox(ref setPort, "LICCPort");
            setCheckBox(ref setEnabled, "LICCEnabled");
            setCheckBox(ref setCID, "LICCSendCID");
        }

        /// <summary>
        /// Any stored value other than "1", including an empty one, unchecks the box; if the read
        /// throws, the box keeps its XAML state.
        /// </summary>
        private void setCheckBox(ref CheckBox cb,String chk)
        {
            try
            {
                if (MPF.GetKey(chk) == "1")
                    cb.IsChecked = true;
                else
                    cb.IsChecked = false;
            }
            catch { }
        }
        
        private void setTextBox(ref TextBox tb, String value)
        {
            try
            {
                tb.Text = MPF.GetKey(value);
            }
            catch { }
        }

        /// <summary>
        /// Decodes from base64, the form that setServerPassword_PasswordChanged writes.
        /// </summary>
        private void setPWTextBox(ref PasswordBox tb, String value)
        {
            try
            {
                tb.Password = MPF.base64Decode(MPF.GetKey(value));
            }
            catch { }
        }

        private void setServerIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Uses OriginalSource so that one handler can serve several boxes; an event that
                // did not come from a TextBox returns early.
                TextBox txtBox = e.OriginalSource as TextBox;
                if (txtBox == null)
                    return;
                string ctrlName = txtBox.Name;
                switch (ctrlName)
                {
                    case "setServer":
                        MPF.SetKey("LICCServer", txtBox.Text.ToString());
                        break;
                    case "setPort":
                        MPF.SetKey("LICCPort", txtBox.Text.ToString());
                        break;
                }
            }
            catch { }
        }

        private void setServerPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                PasswordBox psBox = e.OriginalSource as PasswordBox;
                if (psBox == null)
                    return;
                string ctrlName = psBox.Name;
                switch (ctrlName)
                {
                    case "setPassword":
                        // Passwords are stored base64 encoded, the form that setPWTextBox decodes.
                        MPF.SetKey("LyncPassword", MPF.base64Encode(psBox.Password.ToString()));
                        break;
                    case "setCUCMPassword":
                        MPF.SetKey("CMPassword", MPF.base64Encode(psBox.Password.ToString()));
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles both checking and unchecking: IsChecked false or null stores "0", and the key is
        /// chosen by the box name.
        /// </summary>
        private void wanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox txtBox = e.OriginalSource as CheckBox;
                if (txtBox == null)
                    return;

                string ctrlName = txtBox.Name;
                switch (ctrlName)
                {
                    case "setEnabled":
                        if (txtBox.IsChecked == true)
                            MPF.SetKey("LICCEnabled", "1");
                        else
                            MPF.SetKey("LICCEnabled", "0");
                        break;
                    case "setCID":
                        if (txtBox.IsChecked == true)
                            MPF.SetKey("LICCSendCID", "1");
                        else
                            MPF.SetKey("LICCSendCID", "0");
                        break;
                }
            }
            catch { }
        }

    }
}
