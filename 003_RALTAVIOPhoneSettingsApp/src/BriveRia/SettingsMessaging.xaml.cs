/*
 * Settings window for phone messaging. When it loads, it downloads a ring list over TFTP from the
 * host in the CMServer key, fills the ring-tone, phone and option controls from stored keys, and
 * starts a background query that fills the registered-phones grid. Change handlers write each
 * control's value back through MPF.SetKey as the user edits, choosing the key from the sending
 * control's Name. The test buttons look a phone up through AXLLibrary.AXLClass by the device name
 * in setRisUser, then push a text message and the chosen sound to that phone's address. RingTones
 * is the state shared between steps: tftpRings fills it and loadValues reads it, so tftpRings must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsMessaging.xaml
    /// </summary>
    public partial class SettingsMessaging : Window
    {
        /// <summary>
        /// Ring-list file names collected by tftpRings. Entries are only ever appended, never
        /// cleared in this class, and loadValues copies every entry into all three sound combo
        /// boxes.
        /// </summary>
        List<String> RingTones = new List<String>();

        public SettingsMessaging()
        {
            InitializeComponent();
        }

        /// <summary>
        /// tftpRings runs before loadValues so that RingTones is already filled when the sound
        /// combo boxes are built. Each call has its own try, so a failed download still lets the
        /// stored settings load.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                tftpRings();
            }
            catch { }
            try
            {
                loadValues();
            }
            catch { }
        }

        /// <summary>
        /// Each group of controls has its own try, so a failure in one group leaves the later
        /// groups to load. The device grid is started last and fills in later.
        /// </summary>
        private void loadValues()
        {
            try
            {
                // The phone list is loaded through MPF.loadSEPSlist before MPF.SEPSlist is read.
                // Selecting the first entry gives the window a default phone for the test buttons.
                MPF.loadSEPSlist();
                setPhonesComboBox.Items.Clear();
                foreach (String a in MPF.SEPSlist)
                {
                    setPhonesComboBox.Items.Add(a);
                }
                setPhonesComboBox.SelectedIndex = 0;
            }
            catch { }

            try
            {
                setPFComboBox.Items.Clear();
                setFWComboBox.Items.Clear();
                setDMComboBox.Items.Clear();
                foreach (String a in RingTones)
                {
                    setPFComboBox.Items.Add(a);
                    setFWComboBox.Items.Add(a);
                    setDMComboBox.Items.Add(a);
                }
                // Selection is made by value. If the stored key is not one of the downloaded ring
                // names, no entry in the combo matches it.
                setPFComboBox.SelectedItem = MPF.GetKey("PhoneParkForSound");
                setFWComboBox.SelectedItem = MPF.GetKey("PhoneForwardSound");
                setDMComboBox.SelectedItem = MPF.GetKey("Phone911Sound");
            }
            catch { }

            try
            {

                // These run after the combo selections, so each text box ends up holding the
                // stored key even when that value is missing from the ring list.
                setTextBox(ref this.setPFSound, "PhoneParkForSound");
                setTextBox(ref this.setFWSound, "PhoneForwardSound");
                setTextBox(ref this.setDMSound, "Phone911Sound");

            }
            catch { }


            try
            {
                setCheckBox(ref this.setPMEnabled, "EnablePhoneMessages");
                setCheckBox(ref this.setPMSecure, "EnablePhoneMessagesSecure");
                setCheckBox(ref this.setPMNoBusy, "NoGroupPageOnPhone");
                setCheckBox(ref this.setPMNotifyFailed, "NotifyPM");
                setCheckBox(ref this.setPMAdvPF, "NewParkScreen");


            }
            catch { }

            // The grid query runs on a pool thread, and loadDevices sends its UI updates back
            // through the Dispatcher. loadValues returns without waiting for the query.
            Task.Factory.StartNew(() => { loadDevices(); });
        }

        /// <summary>
        /// Downloads the ring list to a fixed local path, then parses that file into RingTones. A
        /// download error is shown in a message box, while parse errors are ignored.
        /// </summary>
        private void tftpRings()
        {
            try
            {
                
                    try
                    {
                        // The old local copy is removed first, so the File.Exists test below only
                        // passes for a file this download wrote, unless the delete itself failed.
                        if (File.Exists("C:\\temp\\Ringlist.xml"))
                        {
                            File.Delete("C:\\temp\\Ringlist.xml");
                        }
                    }
                    catch { }
                    Comzept.Genesis.NetworkTools.TFTPClient client;
                    // The TFTP host is the CMServer key with surrounding whitespace trimmed. If
                    // the transfer fails, the exception message is shown and control falls through
                    // to the parse step, which then finds no file.
                    client = new Comzept.Genesis.NetworkTools.TFTPClient(MPF.GetKey("CMServer").Trim());
                    client.Get("Ringlist.xml", "c:\\temp\\Ringlist.xml");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message.ToString()); }
            try
            {
                if (File.Exists("C:\\temp\\Ringlist.xml"))
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(MPF.GetFileContents("C:\\temp\\Ringlist.xml"));
                    // Only the root ring-list element is matched. Each of its child nodes
                    // contributes the inner text of its FileName child. A child without FileName
                    // makes node["FileName"] null, so the inner catch skips that entry and parsing
                    // continues.
                    foreach (XmlNode nd in doc.SelectNodes("/CiscoIPPhoneRingList"))
                    {
                        foreach (XmlNode node in nd.ChildNodes)
                        {
                            try { RingTones.Add(node["FileName"].InnerText); }
                            catch { }
                        }
                    }
                }

            }
            catch { }
        }

        /// <summary>
        /// Checks the box only when the stored key equals exactly "1". Any other returned value,
        /// null included, leaves it unchecked.
        /// </summary>
        private void setCheckBox(ref CheckBox cb, string chk)
        {
            try
            {
                if (MPF.GetKey(chk) == "1")
                    cb.IsChecked = true;
                else
                    cb.IsChecked = false;
            }
            catch
            { }
        }
        /// <summary>
        /// Shows the stored key as the text box's text; an exception from the lookup leaves the box
        /// unchanged.
        /// </summary>
        private void setTextBox(ref TextBox tb, string value)
        {
            try
            {
                tb.Text = MPF.GetKey(value);
            }
            catch
            { }

        }
        /// <summary>
        /// Fills a password box with the stored key after passing it through MPF.base64Decode, the
        /// counterpart of the base64Encode used when passwords are saved below.
        /// </summary>
        private void setPWTextBox(ref PasswordBox tb, string value)
        {
            try
            {
                tb.Password = MPF.base64Decode(MPF.GetKey(value));
            }
            catch
            { }

        }

        /// <summary>
        /// Shared handler for the option checkboxes that saves each box's state to its key.
        /// </summary>
        private void wanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checkbox comes from e.OriginalSource and is matched by its Name. A name not
                // listed below reaches the default branch, and its state is not stored.
                CheckBox tb = e.OriginalSource as CheckBox;

                if (tb == null)
                    return;

                switch (tb.Name)
                {
                    case "setPMEnabled":
                        // IsChecked is a nullable bool, so an indeterminate box compares unequal
                        // to true and is stored as "0". The values "1" and "0" are the ones
                        // setCheckBox reads back.
                        if (tb.IsChecked == true)
                        {
                            MPF.SetKey("EnablePhoneMessages", "1");
                            // A PHONEIPSCAN row is queued in operations_table only when the option
                            // is turned on; turning it off writes the key alone.
                            MPF.RunSQLScript(MPF.ConnString, "insert into operations_table(operation, server, exten, destination, sep) values ('PHONEIPSCAN','TAPI','33','33','33')");
                        }
                        else
                            MPF.SetKey("EnablePhoneMessages", "0");
                        break;
                    case "setPMSecure":
                        if (tb.IsChecked == true)
                            MPF.SetKey("EnablePhoneMessagesSecure", "1");
                        else
                            MPF.SetKey("EnablePhoneMessagesSecure", "0");
                        break;
                    case "setPMNoBusy":
                        if (tb.IsChecked == true)
                            MPF.SetKey("NoGroupPageOnPhone", "1");
                        else
                            MPF.SetKey("NoGroupPageOnPhone", "0");
                        break;
                    case "setPMNotifyFailed":
                        if (tb.IsChecked == true)
                            MPF.SetKey("NotifyPM", "1");
                        else
                            MPF.SetKey("NotifyPM", "0");
                        break;
                    case "setPMAdvPF":
                        if (tb.IsChecked == true)
                            MPF.SetKey("NewParkScreen", "1");
                        else
                            MPF.SetKey("NewParkScreen", "0");
                        break;





                    default:
                        break;

                }
            }
            catch { }
        }
        private void setServerIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Every text change stores the full current text under the key that matches the
                // text box's Name. Names not listed fall to the default branch and are ignored.
                TextBox tb = e.OriginalSource as TextBox;

                if (tb == null)
                    return;

                switch (tb.Name)
                {
                    case "setPFSound":
                        MPF.SetKey("PhoneParkForSound", tb.Text.ToString());
                        break;
                    case "setFWSound":
                        MPF.SetKey("PhoneForwardSound", tb.Text.ToString());
                        break;
                    case "setDMSound":
                        MPF.SetKey("Phone911Sound", tb.Text.ToString());
                        break;


                    default:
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
                        // Passwords are stored after MPF.base64Encode. The test buttons read
                        // CCMAdminPassword and CMPassword back through MPF.base64Decode.
                        MPF.SetKey("CCMAdminPassword", MPF.base64Encode(tb.Password.ToString()));
                        break;
                    case "setCUCMPassword":
                        MPF.SetKey("CMPassword", MPF.base64Encode(tb.Password.ToString()));
                        break;


                    default:
                        break;

                }
            }
            catch { }
        }

        private void testRISButton_Click(object sender, RoutedEventArgs e)
        {
            // This text is shown unchanged when any step below throws, including a reply with
            // fewer than four comma-separated fields.
            String resultString = "Unable to connect, check credentials and try again.";
            try
            {
                AXLLibrary.AXLClass ax = new AXLLibrary.AXLClass(MPF.GetKey("CCMAdminUser"), MPF.base64Decode(MPF.GetKey("CCMAdminPassword")), MPF.GetKey("CMServer"), MPF.CUCMVer, MPF.CUCMAXLAPI, true);
                // The reply is split on commas and read by position. For a reply "a,b,c,d", a is
                // the name, b the IP address, c the HTTP flag and d the registration state; any
                // extra fields are ignored.
                String[] results = ax.GetRisPortFromSEP(setRisUser.Text).Split(',');
                String name = results[0].ToString();
                String ipaddr = results[1].ToString();
                String httpenabled = results[2].ToString();
                String registered = results[3].ToString();
                resultString = "Name: " + name + "\r\n";
                resultString = resultString + "IP Address: " + ipaddr + "\r\n";
                resultString = resultString + "HTTP Enabled: " + httpenabled + "\r\n";
                resultString = resultString + "Registered: " + registered + "\r\n";


            }
            catch
            {
            }

            // Shown on both success and failure, since the catch above only leaves the default
            // text in place.
            MessageBox.Show(resultString, "RISPORT Test Results", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void setPhonesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Fills setRisUser from the first result of MPF.GetStringInBetween with "[" and
                // "]" on the selected entry, which matches the "...: [Name]" form that
                // extDG_SelectionChanged builds. A null selection throws, and that throw is
                // ignored.
                setRisUser.Text = MPF.GetStringInBetween("[", "]", setPhonesComboBox.SelectedItem.ToString(), false, false)[0];
            }
            catch { }
        }

        private void CUCMSettingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the other settings window modelessly, so this window stays usable.
                SettingsCUCM s = new SettingsCUCM();
                s.Show();
            }
            catch { }
        }

        private void setPFComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Copies the chosen ring name into the matching text box, whose text is the sound
                // the PF test button pushes.
                setPFSound.Text = setPFComboBox.SelectedItem.ToString();
            }
            catch { }
        }

        private void setFWComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                setFWSound.Text = setFWComboBox.SelectedItem.ToString();
            }
            catch { }
        }

        private void setDMComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                setDMSound.Text = setDMComboBox.SelectedItem.ToString();
            }
            catch { }
        }

        private void testPFButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // HTTPS is taken from the checkbox's current state at the time of the click.
                Boolean HTTPs = false;
                if (this.setPMSecure.IsChecked == true)
                    HTTPs = true;
                String beyondPort = "";

                AXLLibrary.AXLClass ax = new AXLLibrary.AXLClass(MPF.GetKey("CCMAdminUser"), MPF.base64Decode(MPF.GetKey("CCMAdminPassword")), MPF.GetKey("CMServer"), MPF.CUCMVer, MPF.CUCMAXLAPI, true);
                // Same lookup as testRISButton_Click. Field 1, the IP address, is the push target,
                // and a reply too short to index throws into the outer catch, so no message is
                // shown.
                String[] results = ax.GetRisPortFromSEP(setRisUser.Text).Split(',');
                String name = results[0].ToString();
                String ipaddr = results[1].ToString();
                beyondPort = results[1].ToString();
                String httpenabled = results[2].ToString();
                String registered = results[3].ToString();
                // An empty address means the lookup returned no IP, and in that case the phone is
                // not contacted.
                if (!String.IsNullOrEmpty(beyondPort))
                {
                    try
                    {
                        String reply;
                        PhoneMessageLibrary.PMLClass pm = new PhoneMessageLibrary.PMLClass();
                        // Text is pushed before the sound. Push credentials come from CMUser and
                        // CMPassword, not the admin keys used for the lookup. If either push
                        // throws, the inner catch drops the error and neither confirmation box
                        // appears, even if the text already went out.
                        reply = pm.push_Text(beyondPort, "Test Message", "This message was sent as a test from RALTAVIO.", "Test From RALTAVIO", HTTPs, MPF.GetKey("CMUser"), MPF.base64Decode(MPF.GetKey("CMPassword")));
                        pm.push_Sound(beyondPort, setPFSound.Text, HTTPs, MPF.GetKey("CMUser"), MPF.base64Decode(MPF.GetKey("CMPassword")));
                        MessageBox.Show("The Message was sent, check the phone.");
                        MessageBox.Show(reply);
                    }
                    catch { }
                }
                else { MessageBox.Show("The IP Address for this device can not be found.  Check that the phone's web service is enabled and try again."); }
            }
            catch { }
        }

        /// <summary>
        /// Same flow as testPFButton_Click, except the sound pushed is the text in setFWSound.
        /// </summary>
        private void testFWButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Boolean HTTPs = false;
                if (this.setPMSecure.IsChecked == true)
                    HTTPs = true;
                String beyondPort = "";

                AXLLibrary.AXLClass ax = new AXLLibrary.AXLClass(MPF.GetKey("CCMAdminUser"), MPF.base64Decode(MPF.GetKey("CCMAdminPassword")), MPF.GetKey("CMServer"), MPF.CUCMVer, MPF.CUCMAXLAPI, true);
                String[] results = ax.GetRisPortFromSEP(setRisUser.Text).Split(',');
                String name = results[0].ToString();
                String ipaddr = results[1].ToString();
                beyondPort = results[1].ToString();
                String httpenabled = results[2].ToString();
                String registered = results[3].ToString();
                if (!String.IsNullOrEmpty(beyondPort))
                {
                    try
                    {
                        string reply;
                        PhoneMessageLibrary.PMLClass pm = new PhoneMessageLibrary.PMLClass();
                        reply = pm.push_Text(beyondPort, "Test Message", "This message was sent as a test from RALTAVIO", "Test From RALTAVIO", HTTPs, MPF.GetKey("CMUser"), MPF.base64Decode(MPF.GetKey("CMPassword")));
                        pm.push_Sound(beyondPort, setFWSound.Text, HTTPs, MPF.GetKey("CMUser"), MPF.base64Decode(MPF.GetKey("CMPassword")));
                        MessageBox.Show("The Message was sent, check the phone.");
                        MessageBox.Show(reply);
                    }
                    catch { }
                }
                else { MessageBox.Show("The IP Address for this device can not be found.  Check that the phone's web service is enabled and try again."); }
            }
            catch { }
        }

        /// <summary>
        /// Same flow as testPFButton_Click, except the sound pushed is the text in setDMSound.
        /// </summary>
        private void testDMButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Boolean HTTPs = false;
                if (this.setPMSecure.IsChecked == true)
                    HTTPs = true;
                String beyondPort = "";

                AXLLibrary.AXLClass ax = new AXLLibrary.AXLClass(MPF.GetKey("CCMAdminUser"), MPF.base64Decode(MPF.GetKey("CCMAdminPassword")), MPF.GetKey("CMServer"), MPF.CUCMVer, MPF.CUCMAXLAPI, true);
                String[] results = ax.GetRisPortFromSEP(setRisUser.Text).Split(',');
                String name = results[0].ToString();
                String ipaddr = results[1].ToString();
                beyondPort = results[1].ToString();
                String httpenabled = results[2].ToString();
                String registered = results[3].ToString();
                if (!String.IsNullOrEmpty(beyondPort))
                {
                    try
                    {
                        string reply;
                        PhoneMessageLibrary.PMLClass pm = new PhoneMessageLibrary.PMLClass();
                        reply = pm.push_Text(beyondPort, "Test Message", "This message was sent as a test from RALTAVIO", "Test From RALTAVIO", HTTPs, MPF.GetKey("CMUser"), MPF.base64Decode(MPF.GetKey("CMPassword")));
                        pm.push_Sound(beyondPort, setDMSound.Text, HTTPs, MPF.GetKey("CMUser"), MPF.base64Decode(MPF.GetKey("CMPassword")));
                        MessageBox.Show("The Message was sent, check the phone.");
                        MessageBox.Show(reply);
                    }
                    catch { }
                }
                else { MessageBox.Show("The IP Address for this device can not be found.  Check that the phone's web service is enabled and try again."); }
            }
            catch { }
        }

        /// <summary>
        /// Reloads the grid on a pool thread so the window stays responsive while the query runs.
        /// </summary>
        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew(() => { loadDevices(); });
        }
        private void loadDevices()
        {
            try
            {
                // Dispatcher.Invoke is synchronous, so the busy indicator is on before the query
                // starts. This method runs on a pool thread and touches controls only through the
                // Dispatcher.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    setBusyControl.IsBusy = true;
                }
                ));
            }
            catch { }

            using (SqlConnection connection = new SqlConnection(MPF.ConnString))
            {
                try
                {
                    connection.Open();
                    SqlCommand sc = new SqlCommand();
                    sc.Connection = connection;
                    // Only phones with an extension are listed, sorted by name. The lower-case
                    // name column is still found by dr["Name"] in extDG_SelectionChanged, because
                    // DataTable column lookup ignores case when the match is unambiguous.
                    sc.CommandText = "select name,ext,ipaddr, httpd from registeredphones_table where ext is not null order by name";
                    SqlDataAdapter da = new SqlDataAdapter(sc);
                    DataTable dt = new DataTable("HGIn");
                    da.Fill(dt);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // dt is filled on the pool thread and handed to the grid on the UI thread.
                        this.extDG.ItemsSource = dt.DefaultView;
                    }
                    ));

                    connection.Close();
                }
                catch { }
            }
            // This sits outside the using block, so the indicator is cleared even when the
            // connection or the query fails.
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    setBusyControl.IsBusy = false;
                }
                ));
            }
            catch { }
        }

        private void extDG_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Acts only when exactly one row is selected; with several rows selected, the
                // phone combo is left unchanged.
                if (extDG.SelectedItems.Count == 1)
                {
                    foreach (Object selecteditem in extDG.SelectedItems)
                    {
                        DataRow dr = ((DataRowView)selecteditem).Row;
                        // The built text selects a combo entry only when it equals an item taken
                        // from MPF.SEPSlist exactly.
                        setPhonesComboBox.SelectedItem = "Cisco Phone: [" + dr["Name"].ToString() + "]";
                    }
                }
            }
            catch { }
        }

        private void DMSettingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the dial-match settings window modelessly.
                SettingsDialMatch s = new SettingsDialMatch();
                s.Show();
            }
            catch { }
        }




    }
}
