using System;
using System.Windows;
using System.Windows.Controls;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsCUCM.xaml: the CUCM server and its AXL and RIS users, in the settings key.
    /// </summary>
    public partial class SettingsCUCM : Window
    {
        public SettingsCUCM()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setTextBox(ref setCUCMIP, "CMServer");
            setTextBox(ref setCUCMUser, "CMUser");
            setPWTextBox(ref setCUCMPassword, "CMPassword");
            setTextBox(ref setCUCMRisUser, "CCMAdminUser");
            setPWTextBox(ref setCUCMRisPassword, "CCMAdminPassword");
        }

        private void setTextBox(ref TextBox tb, String value)
        {
            try
            {
                tb.Text = MPF.GetKey(value);
            }
            catch { }
        }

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
                TextBox tb = e.OriginalSource as TextBox;
                if (tb == null)
                    return;
                switch (tb.Name)
                {
                    case "setCUCMIP":
                        MPF.SetKey("CMServer", tb.Text.ToString());
                        break;
                    case "setCUCMUser":
                        MPF.SetKey("CMUser", tb.Text.ToString());
                        break;
                    case "setCUCMRisUser":
                        MPF.SetKey("CCMAdminUser", tb.Text.ToString());
                        break;
                }
            }
            catch { }
        }

        private void setServerPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                PasswordBox tb = e.OriginalSource as PasswordBox;
                if (tb == null)
                    return;
                switch (tb.Name)
                {
                    case "setCUCMRisPassword":
                        MPF.SetKey("CCMAdminPassword", MPF.base64Encode(tb.Password.ToString()));
                        break;
                    case "setCUCMPassword":
                        MPF.SetKey("CMPassword", MPF.base64Encode(tb.Password.ToString()));
                        break;
                }
            }
            catch { }
        }
    }
}
