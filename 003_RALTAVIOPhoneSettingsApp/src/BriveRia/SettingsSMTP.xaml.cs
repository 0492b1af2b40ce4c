using System;
using System.Windows;
using System.Windows.Controls;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsSMTP.xaml: the mail server the service sends its alerts through, in the settings key.
    /// </summary>
    public partial class SettingsSMTP : Window
    {
        public SettingsSMTP()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setTextBox(ref setSMTPServer, "SMTPServer");
            setTextBox(ref setSMTPUser, "SMTPUser");
            setPWTextBox(ref setSMTPPassword, "SMTPPassword");
            setTextBox(ref setSMTPFrom, "SMTPFrom");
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
                    case "setSMTPServer":
                        MPF.SetKey("SMTPServer", tb.Text.ToString());
                        break;
                    case "setSMTPUser":
                        MPF.SetKey("SMTPUser", tb.Text.ToString());
                        break;
                    case "setSMTPFrom":
                        MPF.SetKey("SMTPFrom", tb.Text.ToString());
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
                if (tb.Name == "setSMTPPassword")
                    MPF.SetKey("SMTPPassword", MPF.base64Encode(tb.Password.ToString()));
            }
            catch { }
        }
    }
}
