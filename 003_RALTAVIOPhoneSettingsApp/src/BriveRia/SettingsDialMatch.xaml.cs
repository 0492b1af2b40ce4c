/*
 * Edits emergency-call settings in three sections: key values saved through MPF.SetKey, the phones
 * listed in phonemessage911_table, and dial-match alert rules in dialmatchvlan_table. On load, it
 * fills the text boxes from MPF.GetKey, fills the phone picker and both grids, and then adds the
 * fixed alert types. Text and password changes are written on every change. Add and remove actions
 * run SQL through MPF.RunSQLScript and then reload the matching grid. All database work runs on
 * the UI thread, and most errors are swallowed silently.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Management;


namespace BriveRia
{
    public partial class SettingsDialMatch : Window
    {  

        public SettingsDialMatch()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) 
        {
            // These loaders share one try block, so if one of them throws, the ones after it are
            // skipped.
            try
            {
                loadValues();

                loadPhones();

                loadUsers();

                loadAlerts();
            
            }
            catch { }

            try
            {
                // The list of alert types is fixed. Selecting index 0 makes EMAIL the default, so
                // addVButton_Click has a selected item to read, and extVDG_SelectionChanged
                // selects by matching one of these strings.
                setAlertTypeComboBox.Items.Clear();

                setAlertTypeComboBox.Items.Add("EMAIL");

                setAlertTypeComboBox.Items.Add("IM");

                setAlertTypeComboBox.Items.Add("PHONE");

                setAlertTypeComboBox.SelectedIndex = 0;

            }
            catch { }

        }

        #region Load Values
        private void loadValues()
        {
            try
            {
                ////Load Text Boxs
                setTextBox(ref setEmail, "Email911");
                // Each text box is paired with the key it is read from, and
                // setServerIP_TextChanged writes to the same key.
                setTextBox(ref setNumbers, "EmergencyNumber");
                setTextBox(ref setMessage, "EmergencyMessage");

            }
            catch { }
        }

        private void setCheckBox(ref CheckBox cb, string chk)
        {
            try
            {
                // A stored "1" means checked; any other value, including an empty one, means
                // unchecked.
                if (MPF.GetKey(chk) == "1")
                {
                    cb.IsChecked = true;
                }
                else
                {
                    cb.IsChecked = false;
                }
            }
            catch { }
        }

        private void setTextBox(ref TextBox tb, string value)
        {
            try
            {
                tb.Text = MPF.GetKey(value);
            }
            catch { }
        }

        private void setPWTextBox(ref PasswordBox tb, string value)
        {
            try
            {
                // Stored passwords are Base64 text, the reverse of the encoding done in
                // setServerPassword_PasswordChanged.
                tb.Password = MPF.base64Decode(MPF.GetKey(value));
            }
            catch { }
        }
        #endregion

        #region Event Handlers

        private void wanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // One handler serves several check boxes and is routed by control Name. It writes
                // "1" when IsChecked is true and "0" when it is false or null. Names not listed in
                // the switch are ignored.
                CheckBox target = e.OriginalSource as CheckBox;

                if (target == null)
                    return;

                switch (target.Name)
                {
                    case "setAXLPart":
                        if (target.IsChecked == true)
                        {
                            MPF.SetKey("AXLisPart", "1");
                        }
                        else
                        {
                            MPF.SetKey("AXLisPart", "0");
                        }
                        break;
                    case "setAssignPhones":
                        if (target.IsChecked == true)
                        {
                            MPF.SetKey("AutoAssignPhones", "1");
                        }
                        else
                        {
                            MPF.SetKey("AutoAssignPhones", "0");
                        }
                        break;
                    case "setExtMobile":
                        if (target.IsChecked == true)
                        {
                            MPF.SetKey("EnableExtensionMobility", "1");
                        }
                        else
                        {
                            MPF.SetKey("EnableExtensionMobility", "0");
                        }
                        break;

                }

            }
            catch { }


        }

        private void setServerIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // This saves on every keystroke. For email and numbers, all spaces are removed
                // before storing, so "911, 112" is stored as "911,112", although the box still
                // shows the spaces. The message is stored as typed.
                TextBox target = e.OriginalSource as TextBox;

                if (target == null)
                    return;

                switch (target.Name)
                {
                    case "setEmail":
                        MPF.SetKey("Email911", target.Text.ToString().Replace(" ",""));
                        break;
                    case "setNumbers":
                        MPF.SetKey("EmergencyNumber", target.Text.ToString().Replace(" ", ""));
                        break;
                    case "setMessage":
                        MPF.SetKey("EmergencyMessage", target.Text.ToString());
                        break;

                }

            }
            catch { }


        }

        private void setServerPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                PasswordBox target = e.OriginalSource as PasswordBox;

                if (target == null)
                    return;

                // Each password is Base64-encoded before storing, under the key that matches its
                // box.
                switch (target.Name)
                {
                    case "setCUCMRisPassword":
                        MPF.SetKey("CCMAdminPassword", MPF.base64Encode(target.Password.ToString()));
                        break;
                    case "setCUCMPassword":
                        MPF.SetKey("CMPassword", MPF.base64Encode(target.Password.ToString()));
                        break;
                }

            }
            catch { }


        }
        #endregion

        private void smtpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsSMTP settingsSMTPWin = new SettingsSMTP();
                settingsSMTPWin.Show();
            }
            catch { }
         }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the combo box is empty, SelectedItem is null and ToString throws. The catch
                // absorbs this, and loadUsers still runs below.
                if (!(string.IsNullOrEmpty(setPhonesComboBox.SelectedItem.ToString())))
                {
                    // This expects the "name (number)" text built by loadPhones and takes the
                    // first result found between the parentheses as the extension, so "Lobby
                    // (2001)" gives "2001".
                    List<String> names = MPF.GetStringInBetween("(", ")", setPhonesComboBox.SelectedItem.ToString(), false, false).ToList();
                    string ext = names[0];

                    // The name column always gets the fixed text '911 Phone'; the grid shows
                    // device names from devices_table instead.
                    string sql = "insert into phonemessage911_table(ext,name) values ('" + ext.Replace("'", "''") + "','911 Phone')";
                    MPF.RunSQLScript(MPF.ConnString, sql);



                }

            }
            catch { }

            loadUsers();

        }

        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extDG.SelectedItems.Count > 0)
                {
                    var Result = MessageBox.Show("Remove these " + extDG.SelectedItems.Count.ToString() + " items?", "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (Result == MessageBoxResult.Yes)
                    {
                        foreach (var item in extDG.SelectedItems)
                        {
                            // The "number" column comes from loadUsers, and it equals the ext
                            // stored in phonemessage911_table.
                            string ext = ((DataRowView)item).Row["number"].ToString();

                            MPF.RunSQLScript(MPF.ConnString, "delete from phonemessage911_table where ext='" + ext.Replace("'", "''") + "'");
                        }
                    }
                }
            }
            catch { }

            loadUsers();
        }

        private void setUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The phone list is filtered again on every change to the search text.
            loadPhones();

        }


        private void loadPhones()
        {

            setPhonesComboBox.Items.Clear();

            string ext = "";

            string sepName = "";

            SqlConnection conn = new SqlConnection(MPF.ConnString);



            ext = setUser.Text;

            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;

                // With no search text, the list holds only PHONE devices whose number is not in
                // DI_Medical_ptTable. With search text, any device whose name or number contains
                // the text matches, with no type or exclusion filter; for example, "20" matches
                // number 2001.
                if (String.IsNullOrEmpty(ext))
                {
                    comm.CommandText = "select name,number from devices_table where devicetype='PHONE' and number not in (select ext from DI_Medical_ptTable) order by name";
                }
                else
                {
                    comm.CommandText = "select name,number from devices_table where name like '%' + @ext + '%' or number like '%' + @ext + '%' order by name";
                    comm.Parameters.AddWithValue("@ext", ext);
                }

                SqlDataReader reader = null;
                reader = comm.ExecuteReader();
                while (reader.Read())
                {
                    // Items are formatted as "name (number)", which addButton_Click parses. A null
                    // column makes GetString throw, and the list is left with the items read so
                    // far.
                    sepName = reader.GetString(0).ToString().Trim() + " (" + reader.GetString(1).ToString().Trim() + ")";
                    setPhonesComboBox.Items.Add(sepName);
                }

                conn.Close();
            }
            catch (System.Exception ex)
            {
                conn.Close();
            }
            finally
            {
                conn.Dispose();
            }

            try
            {
                // The catch covers the case where selecting the first item fails, for example on
                // an empty list.
                setPhonesComboBox.SelectedIndex = 0;
            }
            catch { }

        }


        private void loadUsers()
        {

            SqlConnection conn = new SqlConnection(MPF.ConnString);

            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;


                // Only phones that also appear in devices_table are listed, so an extension in
                // phonemessage911_table with no matching device does not show up.
                comm.CommandText = "select number,name from devices_table where number in (select ext as number from phonemessage911_table) order by name";

                SqlDataAdapter da = new SqlDataAdapter(comm);

                DataTable dtDataIn = new DataTable("HGIn");
                da.Fill(dtDataIn);

                extDG.ItemsSource = dtDataIn.DefaultView;

                conn.Close();
            }
            catch (System.Exception ex)
            {
                conn.Close();
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }

        }

        private void loadAlerts()
        {

            SqlConnection conn = new SqlConnection(MPF.ConnString);

            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;


                // The aliases containing spaces are the keys read by extVDG_SelectionChanged, and
                // rowguid is the key used by removeVButton_Click to delete one rule.
                comm.CommandText = "select dialmatch as \"Number Dialed\", alerttype as \"Alert Type\", ipstart as \"IP Start\", alertuser \"Alert User\", message as \"Message\", rowguid from dialmatchvlan_table order by dialmatch";

                SqlDataAdapter da = new SqlDataAdapter(comm);

                DataTable dtDataIn = new DataTable("HGIn");
                da.Fill(dtDataIn);

                extVDG.ItemsSource = dtDataIn.DefaultView;

                conn.Close();
            }
            catch (System.Exception ex)
            {
                conn.Close();
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
        }

        private void addVButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // All four text fields are required; the alert type always comes from the fixed
                // list.
                if (!(string.IsNullOrEmpty(setNumberDialed.Text) || string.IsNullOrEmpty(setIPStart.Text) || string.IsNullOrEmpty(setAlertMessage.Text) || string.IsNullOrEmpty(setAlertUser.Text)))
                {
                    // Each value is placed inside a quoted SQL literal with its single quotes
                    // doubled. rowguid is not supplied by this insert.
                    string sql = "insert into dialmatchvlan_table(dialmatch, alerttype, ipstart, alertuser, message) values ('" + setNumberDialed.Text.Replace("'", "''") + "','" + setAlertTypeComboBox.SelectedItem.ToString().Replace("'", "''") + "','" + setIPStart.Text.Replace("'", "''") + "','" + setAlertUser.Text.Replace("'", "''") + "','" + setAlertMessage.Text.Replace("'", "''") + "')";
                    MPF.RunSQLScript(MPF.ConnString, sql);

                    //Empty info...

                    setAlertMessage.Text = "";
                    // The inputs are cleared only on this branch, so a rejected entry stays in the
                    // fields for correction.
                    setIPStart.Text = "";
                    setNumberDialed.Text = "";
                    setAlertUser.Text = "";

                    //Refresh...
                    loadAlerts();
                }
                else
                {
                    MessageBox.Show("Required Data is Missing, Please Correct and Try Again");
                }


            }
            catch { }
        }

        private void extVDG_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (extVDG.SelectedItems.Count == 1)
                {
                    foreach (var item in extVDG.SelectedItems)
                    {
                        DataRowView rv = (DataRowView)item;

                        DataRow row = rv.Row;

                        // Only a single selection is copied into the inputs. The alert type is
                        // chosen by matching its text against the three fixed entries.
                        setAlertTypeComboBox.SelectedItem = row["Alert Type"].ToString();
                        setNumberDialed.Text = row["Number Dialed"].ToString();
                        setIPStart.Text = row["IP Start"].ToString();
                        setAlertMessage.Text = row["Message"].ToString();
                        setAlertUser.Text = row["Alert User"].ToString();
                    }

                }
            }
            catch { }
        }

        private void removeVButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extVDG.SelectedItems.Count > 0)
                {
                    var Result = MessageBox.Show("Remove these " + extVDG.SelectedItems.Count.ToString() + " items?", "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (Result == MessageBoxResult.Yes)
                    {
                        foreach (var item in extVDG.SelectedItems)
                        {
                            // Rules are deleted by rowguid, so two rules with the same dialed
                            // number can be removed one at a time.
                            string guid = ((DataRowView)item).Row["rowguid"].ToString();

                            MPF.RunSQLScript(MPF.ConnString, "delete from dialmatchvlan_table where rowguid='" + guid.Replace("'", "''") + "'");
                        }
                    }
                }
            }
            catch { }

            // The alert grid reloads whether or not anything was deleted.
            loadAlerts();

        }


    }
}
