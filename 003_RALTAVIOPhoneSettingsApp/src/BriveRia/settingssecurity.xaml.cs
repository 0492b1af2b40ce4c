/*
 * Administers phone security settings held in SQL Server tables and in a key store reached through
 * MPF.GetKey and MPF.SetKey. On load the window fills check boxes, the group and phone pickers,
 * and three grids: picture permissions, global address book permissions and the caller-ID
 * visibility list. Handlers write each change back at once. Check boxes and server fields go to
 * MPF keys, settings_table or both; buttons update securitygroups_table, security_table and the
 * permission tables, then reload the affected list. Each database method shown here opens its own
 * connection, and most failures are swallowed so the controls keep their previous state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Management;

namespace BriveRia
{
    public partial class SettingsSecurity : Window
    {
        public SettingsSecurity()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads every control before the user can act: first the database-backed values, then the
        /// group and phone lists, then the three grids. The four check boxes at the end are filled
        /// from MPF.GetKey rather than from the database, so they show the key values even where
        /// settings_table holds something different.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loadValues();
            loadGroups();
            loadUsers();
            loadPic();
            loadGAB();
            loadCIDVis();
            setCheckBox(ref this.setDisableFWD, "DisableAllFWD");
            setCheckBox(ref this.setHideAll, "HideAllGroup");
            setCheckBox(ref this.setDisableAllUpdates, "DisableAllUpdates");
            setCheckBox(ref this.cbDisableCID, "DisableCIDVisibility");
        }

        /// <summary>
        /// Fills the three check boxes whose state lives in the database. Each read has its own
        /// try, so a failure in one leaves that box unchanged while the others still load.
        /// </summary>
        private void loadValues()
        {
            try
            {
                // The Security row is compared as text to "True", which matches the 'True'/'False'
                // values that the setSecurityEnabled case of wanCheckBox_Checked writes. Any other
                // value, such as "1", unchecks the box.
                if (MPF.getSQLInfo("select value from settings_table where name='Security'") == "True")
                {
                    this.setSecurityEnabled.IsChecked = true;
                }
                else
                {
                    this.setSecurityEnabled.IsChecked = false;
                }
            }
            catch
            {

            }
            try
            {
                // allPic catches its own database errors and returns false, so a failed read shows
                // the box as unchecked.
                if (allPic() == true)
                {
                    this.setAllPic.IsChecked = true;
                }
                else
                {
                    this.setAllPic.IsChecked = false;
                }
            }
            catch
            {

            }
            try
            {
                if (allGAB() == true)
                {
                    this.setAllGAB.IsChecked = true;
                }
                else
                {
                    this.setAllGAB.IsChecked = false;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs one non-query statement with the given parameters on a fresh connection. On any
        /// failure it closes the connection, shows the message in an error box and rethrows, so the
        /// caller's catch skips whatever the caller meant to do next. The finally disposes the
        /// connection on both paths.
        /// </summary>
        private void runSQL(string sql, params SqlParameter[] parameters)
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = sql;
                // The SqlParameter objects are attached as given; an empty params array adds none.
                myCommand.Parameters.AddRange(parameters);
                myCommand.ExecuteNonQuery();
                myConn.Close();
            }
            catch (Exception ex)
            {
                myConn.Close();
                MessageBox.Show(ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
            finally
            {
                myConn.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds both group pickers from securitygroups_table in name order, giving them
        /// identical items. setGroupComboBox picks the group to assign to a phone;
        /// setGroupsComboBox picks the group whose flags are edited.
        /// </summary>
        private void loadGroups()
        {
            // Clearing first lets addGroupButton_Click call this again without duplicating
            // entries.
            setGroupComboBox.Items.Clear();
            setGroupsComboBox.Items.Clear();
            string s = "";
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select groupname from securitygroups_table order by groupname";
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    // A NULL groupname makes GetString throw, which ends the loop; groups read
                    // before it stay in the lists.
                    s = myReader.GetString(0).ToString();
                    setGroupComboBox.Items.Add(s);
                    setGroupsComboBox.Items.Add(s);
                }
                myConn.Close();
            }
            catch
            {
                myConn.Close();
            }
            finally
            {
                myConn.Dispose();
            }
            try
            {
                // Selects the first group so the flag check boxes have a group to reflect. With an
                // empty list, any exception from the assignment is ignored.
                this.setGroupsComboBox.SelectedIndex = 0;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Fills the four phone pickers from devices_table in name order, leaving out phones whose
        /// number appears in DI_Medical_ptTable.
        /// </summary>
        private void loadUsers()
        {
            setUsersComboBox.Items.Clear();
            setPicPhonesComboBox.Items.Clear();
            setGABPhonesComboBox.Items.Clear();
            setCIDPhonesComboBox.Items.Clear();
            string s = "";
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select name,number from devices_table where devicetype='PHONE' and number not in (select ext from DI_Medical_ptTable) order by name";
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    // Labels take the form name (number) with both parts trimmed. For example,
                    // name "Lobby " and number "2105" give "Lobby (2105)". The handlers later take
                    // element [0] of MPF.GetStringInBetween with "(" and ")" as the extension.
                    s = myReader.GetString(0).ToString().Trim() + " (" + myReader.GetString(1).ToString().Trim() + ")";
                    setUsersComboBox.Items.Add(s);
                    setPicPhonesComboBox.Items.Add(s);
                    setGABPhonesComboBox.Items.Add(s);
                    // The caller-ID picker gets name|number instead, e.g. "Lobby|2105", because
                    // addCIDButton_Click splits on '|' and needs the name as well as the
                    // extension.
                    setCIDPhonesComboBox.Items.Add(myReader.GetString(0).ToString().Trim() + "|" + myReader.GetString(1).ToString().Trim());
                }
                myConn.Close();
            }
            catch
            {
                myConn.Close();
            }
            finally
            {
                myConn.Dispose();
            }
            try
            {
                // Each picker starts on its first phone. An exception from one assignment skips
                // the assignments after it.
                this.setUsersComboBox.SelectedIndex = 0;
                this.setPicPhonesComboBox.SelectedIndex = 0;
                this.setGABPhonesComboBox.SelectedIndex = 0;
                this.setCIDPhonesComboBox.SelectedIndex = 0;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the password stored for an extension in security_table, or the literal "Error"
        /// when the read fails. That includes an extension with no row: Read returns false and
        /// GetString then throws. updatePasswordButton_Click relies on this marker to refuse an
        /// update.
        /// </summary>
        private string getPW(string ext)
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select password from security_table where ext=@ext";
                myCommand.Parameters.AddWithValue("@ext", ext);
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                myReader.Read();
                string password = myReader.GetString(0).ToString();
                myConn.Close();
                myConn.Dispose();
                return password;
            }
            catch
            {
                myConn.Close();
                myConn.Dispose();
                // Callers compare against this exact string, so it must stay in step with the
                // check in updatePasswordButton_Click.
                return "Error";
            }
        }

        /// <summary>
        /// Checks the box only when the key reads exactly "1". Any other value unchecks it, and an
        /// exception leaves the box as it was.
        /// </summary>
        private void setCheckBox(ref CheckBox cb, string chk)
        {
            try
            {
                if (MPF.GetKey(chk) == "1")
                {
                    cb.IsChecked = true;
                }
                else
                {
                    cb.IsChecked = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies a key value straight into a text box; an error leaves the box unchanged.
        /// </summary>
        private void setTextBox(ref TextBox tb, string value)
        {
            try
            {
                tb.Text = MPF.GetKey(value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a key and passes it through MPF.base64Decode before filling the password box,
        /// pairing with the MPF.base64Encode call in setServerPassword_PasswordChanged.
        /// </summary>
        private void setPWTextBox(ref PasswordBox tb, string value)
        {
            try
            {
                tb.Password = MPF.base64Decode(MPF.GetKey(value));
            }
            catch
            {
            }
        }

        /// <summary>
        /// One handler serves several check boxes. It finds the box from e.OriginalSource and
        /// dispatches on its Name, so a box whose Name matches no case saves nothing. Each case
        /// writes both states by reading IsChecked.
        /// </summary>
        private void wanCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A source that is not a CheckBox makes the cast yield null, and the handler
                // returns without changing anything.
                CheckBox cb = e.OriginalSource as CheckBox;
                if (cb == null)
                {
                    return;
                }
                string name = cb.Name;
                switch (name)
                {
                    // Picture permission for all phones is a row with ext 'ALL' in
                    // picturespermissions_table. addPICuser replaces that row and deletePICuser
                    // removes it, and each reloads the grid.
                    case "setAllPic":
                        if (cb.IsChecked == true)
                        {
                            addPICuser("ALL");
                        }
                        else
                        {
                            deletePICuser("ALL");
                        }
                        break;
                    case "setAllGAB":
                        if (cb.IsChecked == true)
                        {
                            addGABuser("ALL");
                        }
                        else
                        {
                            deleteGABuser("ALL");
                        }
                        break;
                    // Security is kept only in settings_table, as 'True' or 'False', which
                    // loadValues reads back; no MPF key is written for it.
                    case "setSecurityEnabled":
                        if (cb.IsChecked == true)
                        {
                            MPF.RunSQLScript(MPF.ConnString, "update settings_table set value='True' where name='Security'");
                        }
                        else
                        {
                            MPF.RunSQLScript(MPF.ConnString, "update settings_table set value='False' where name='Security'");
                        }
                        break;
                    // Written to both the key store and settings_table as "1"/"0". The update
                    // changes only an existing row, so if settings_table has no DisableAllUpdates
                    // row, only the key changes.
                    case "setDisableAllUpdates":
                        if (cb.IsChecked == true)
                        {
                            MPF.SetKey("DisableAllUpdates", "1");
                            MPF.RunSQLScript(MPF.ConnString, "update settings_table set value='1' where name='DisableAllUpdates'");
                        }
                        else
                        {
                            MPF.SetKey("DisableAllUpdates", "0");
                            MPF.RunSQLScript(MPF.ConnString, "update settings_table set value='0' where name='DisableAllUpdates'");
                        }
                        break;
                    // DisableAllFWD is kept only in the key store.
                    case "setDisableFWD":
                        if (cb.IsChecked == true)
                        {
                            MPF.SetKey("DisableAllFWD", "1");
                        }
                        else
                        {
                            MPF.SetKey("DisableAllFWD", "0");
                        }
                        break;
                    // Deleting and then inserting leaves exactly one HideAllGroup row whether or
                    // not one existed. The table stores 'True'/'False' while the key stores
                    // "1"/"0".
                    case "setHideAll":
                        if (cb.IsChecked == true)
                        {
                            MPF.SetKey("HideAllGroup", "1");
                            MPF.RunSQLScript(MPF.ConnString, "delete from settings_table where name='HideAllGroup'");
                            MPF.RunSQLScript(MPF.ConnString, "insert into settings_table(name,value) values ('HideAllGroup','True')");
                        }
                        else
                        {
                            MPF.SetKey("HideAllGroup", "0");
                            MPF.RunSQLScript(MPF.ConnString, "delete from settings_table where name='HideAllGroup'");
                            MPF.RunSQLScript(MPF.ConnString, "insert into settings_table(name,value) values ('HideAllGroup','False')");
                        }
                        break;
                    // Uses the same delete-then-insert pattern, but here the table value is
                    // "1"/"0", matching the key.
                    case "cbDisableCID":
                        if (cb.IsChecked == true)
                        {
                            MPF.SetKey("DisableCIDVisibility", "1");
                            MPF.RunSQLScript(MPF.ConnString, "delete from settings_table where name='DisableCIDVisibility'");
                            MPF.RunSQLScript(MPF.ConnString, "insert into settings_table(name,value) values ('DisableCIDVisibility','1')");
                        }
                        else
                        {
                            MPF.SetKey("DisableCIDVisibility", "0");
                            MPF.RunSQLScript(MPF.ConnString, "delete from settings_table where name='DisableCIDVisibility'");
                            MPF.RunSQLScript(MPF.ConnString, "insert into settings_table(name,value) values ('DisableCIDVisibility','0')");
                        }
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the server connection fields as they are typed. Every change writes the box's
        /// whole current text to its key, so the key ends up holding the last text shown. Boxes are
        /// told apart by Name, as in wanCheckBox_Checked.
        /// </summary>
        private void setServerIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBox tb = e.OriginalSource as TextBox;
                if (tb == null)
                {
                    return;
                }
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
            catch
            {
            }
        }

        /// <summary>
        /// Saves the two server passwords on every change. The value stored is the output of
        /// MPF.base64Encode, not the typed text, and setPWTextBox reads such keys back through
        /// MPF.base64Decode.
        /// </summary>
        private void setServerPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                PasswordBox tb = e.OriginalSource as PasswordBox;
                if (tb == null)
                {
                    return;
                }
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
            catch
            {
            }
        }

        /// <summary>
        /// Creates a group with all three permissions set to '1' and reloads both group lists. It
        /// then selects the new name in setGroupsComboBox so its flags can be edited at once;
        /// selecting by text works because loadGroups adds the names as plain strings. A blank name
        /// does nothing.
        /// </summary>
        private void addGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(this.setNewGroupName.Text))
                {
                    // The group name is passed as a parameter, while the three flag values are
                    // fixed literals.
                    runSQL("insert into securitygroups_table(groupname,CID,FWD,TRANSFER) values (@groupname,'1','1','1')", new SqlParameter("@groupname", this.setNewGroupName.Text));
                    loadGroups();
                    this.setGroupsComboBox.SelectedItem = this.setNewGroupName.Text;
                    // The box is cleared only after success. A failing insert rethrows from
                    // runSQL, which skips the reload and leaves the typed name in place for
                    // another try.
                    this.setNewGroupName.Text = "";
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reloads the flag check boxes for whichever group is now selected.
        /// </summary>
        private void setGroupsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setSecurity();
        }

        /// <summary>
        /// Writes the three flag check boxes to the selected group. Each flag starts as "1" and
        /// becomes "0" only when its box is exactly false, so an indeterminate (null) box counts as
        /// allowed. For example, CID ticked, FWD unticked and Transfer null give CID='1', FWD='0',
        /// TRANSFER='1'.
        /// </summary>
        private void updateGroupButton_Click(object sender, RoutedEventArgs e)
        {
            string cid = "1";
            string fwd = "1";
            string transfer = "1";
            try
            {
                if (setAllowCID.IsChecked == false)
                {
                    cid = "0";
                }
                if (setAllowFWD.IsChecked == false)
                {
                    fwd = "0";
                }
                if (setAllowTransfer.IsChecked == false)
                {
                    transfer = "0";
                }
                // With no group selected, SelectedItem is null and ToString throws. The empty
                // catch turns that into no action and no message.
                if (!String.IsNullOrEmpty(setGroupsComboBox.SelectedItem.ToString()))
                {
                    // cid, fwd and transfer can only be "0" or "1" here, so they are placed in the
                    // statement as literals; the group name is passed as a parameter.
                    runSQL("update securitygroups_table set CID='" + cid + "', FWD='" + fwd + "', TRANSFER='" + transfer + "' where groupname=@groupname", new SqlParameter("@groupname", setGroupsComboBox.SelectedItem.ToString()));
                    // Shown only when runSQL returns without throwing.
                    MessageBox.Show("Update Complete");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads CID, FWD and TRANSFER for the group selected in setGroupsComboBox and ticks each
        /// box whose value is exactly "1". If there is no selection, no matching row or a NULL
        /// value, the exception is caught. The boxes then keep their previous state, which may
        /// belong to the group selected before.
        /// </summary>
        private void setSecurity()
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select CID,FWD,TRANSFER from securitygroups_table where groupname=@groupname";
                myCommand.Parameters.AddWithValue("@groupname", setGroupsComboBox.SelectedItem.ToString());
                SqlDataReader myReader = myCommand.ExecuteReader();
                myReader.Read();
                if (myReader.GetString(0) == "1")
                {
                    setAllowCID.IsChecked = true;
                }
                else
                {
                    setAllowCID.IsChecked = false;
                }
                if (myReader.GetString(1) == "1")
                {
                    setAllowFWD.IsChecked = true;
                }
                else
                {
                    setAllowFWD.IsChecked = false;
                }
                if (myReader.GetString(2) == "1")
                {
                    setAllowTransfer.IsChecked = true;
                }
                else
                {
                    setAllowTransfer.IsChecked = false;
                }
                myConn.Close();
                myConn.Dispose();
            }
            catch
            {
                myConn.Close();
                myConn.Dispose();
            }
        }

        /// <summary>
        /// Fills the old-password box and the group picker for the chosen phone. Both lookups use
        /// element [0] of MPF.GetStringInBetween on the label, so "Lobby (2105)" looks up extension
        /// "2105".
        /// </summary>
        private void setUsersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // setOldPassword shows "Error" when the phone has no security_table row, and
                // updatePasswordButton_Click then refuses to save.
                this.setOldPassword.Text = getPW(MPF.GetStringInBetween("(", ")", setUsersComboBox.SelectedItem.ToString(), false, false)[0]);
                // getGroup returns "" when there is no row or the read fails.
                this.setGroupComboBox.SelectedItem = getGroup(MPF.GetStringInBetween("(", ")", setUsersComboBox.SelectedItem.ToString(), false, false)[0]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the groupname for an extension from security_table, or an empty string if the
        /// read fails, including when no row exists.
        /// </summary>
        private string getGroup(string ext)
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            string group = "";
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select groupname from security_table where ext=@ext";
                myCommand.Parameters.AddWithValue("@ext", ext);
                SqlDataReader myReader = myCommand.ExecuteReader();
                myReader.Read();
                group = myReader.GetString(0).ToString();
                myConn.Close();
                myConn.Dispose();
                return group;
            }
            catch
            {
                myConn.Close();
                myConn.Dispose();
                return group;
            }
        }

        /// <summary>
        /// Saves setNewPassword for the selected phone's extension, then clears the new-password
        /// box and re-reads the stored password so the old-password box shows the new value. It
        /// requires a non-empty new password and refuses when the old-password box holds getPW's
        /// "Error" marker, meaning the phone has no security_table row for an update to change.
        /// </summary>
        private void updatePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ext = MPF.GetStringInBetween("(", ")", setUsersComboBox.SelectedItem.ToString(), false, false)[0];
                if (!String.IsNullOrEmpty(this.setNewPassword.Text) && this.setOldPassword.Text != "Error")
                {
                    runSQL("update security_table set password=@password where ext=@ext", new SqlParameter("@password", this.setNewPassword.Text), new SqlParameter("@ext", ext));
                    this.setNewPassword.Text = "";
                    this.setOldPassword.Text = getPW(MPF.GetStringInBetween("(", ")", setUsersComboBox.SelectedItem.ToString(), false, false)[0]);
                }
                else
                {
                    // Shown both for a blank new password and for the "Error" marker.
                    MessageBox.Show("You need to enter a password first");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the three flags of the group chosen in setGroupComboBox, the assignment picker
        /// rather than the editing picker, as lines of text.
        /// </summary>
        private void viewGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBox.Show(getSecurity(setGroupComboBox.SelectedItem.ToString()), "Security Group Details", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one "Allow X = true/false" line per flag, each ending in CRLF, with true only for
        /// the value "1". On failure it returns the text built so far. An unknown group gives an
        /// empty string, because Read finds no row before any line is added.
        /// </summary>
        private string getSecurity(string mygroup)
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            string group = "";
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select CID,FWD,TRANSFER from securitygroups_table where groupname=@groupname";
                myCommand.Parameters.AddWithValue("@groupname", mygroup);
                SqlDataReader myReader = myCommand.ExecuteReader();
                myReader.Read();
                if (myReader.GetString(0) == "1")
                {
                    group = group + "Allow CID = true" + "\r\n";
                }
                else
                {
                    group = group + "Allow CID = false" + "\r\n";
                }
                if (myReader.GetString(1) == "1")
                {
                    group = group + "Allow Forward = true" + "\r\n";
                }
                else
                {
                    group = group + "Allow Forward = false" + "\r\n";
                }
                if (myReader.GetString(2) == "1")
                {
                    group = group + "Allow Transfer = true" + "\r\n";
                }
                else
                {
                    group = group + "Allow Transfer = false" + "\r\n";
                }
                myConn.Close();
                myConn.Dispose();
                return group;
            }
            catch
            {
                myConn.Close();
                myConn.Dispose();
                return group;
            }
        }

        /// <summary>
        /// Assigns the group chosen in setGroupComboBox to the phone selected in setUsersComboBox.
        /// The update changes only an existing security_table row; for a phone without one, no row
        /// changes and the confirmation still appears.
        /// </summary>
        private void applyGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(setGroupComboBox.SelectedItem.ToString()))
                {
                    runSQL("update security_table set groupname=@groupname where ext=@ext", new SqlParameter("@groupname", setGroupComboBox.SelectedItem.ToString()), new SqlParameter("@ext", MPF.GetStringInBetween("(", ")", setUsersComboBox.SelectedItem.ToString(), false, false)[0]));
                    MessageBox.Show("Update Complete.");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the selected phone's group by writing an empty groupname, which getGroup then
        /// returns as "" for that phone.
        /// </summary>
        private void removeGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                runSQL("update security_table set groupname='' where ext=@ext", new SqlParameter("@ext", MPF.GetStringInBetween("(", ")", setUsersComboBox.SelectedItem.ToString(), false, false)[0]));
                MessageBox.Show("Update Complete.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds picturespermissions_table to extPicDG with ext aliased as Extension.
        /// removePicButton_Click reads that column name back from the selected rows, so the alias
        /// and that lookup must match. The 'ALL' row, if present, appears in the grid like any
        /// extension. On error the grid keeps its previous source.
        /// </summary>
        private void loadPic()
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select ext as Extension from picturespermissions_table order by ext";

                // Fill uses the connection that is already open.
                SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                DataTable myDataTable = new DataTable("HGIn");
                myAdapter.Fill(myDataTable);

                this.extPicDG.ItemsSource = myDataTable.DefaultView;
                myConn.Close();
            }
            catch
            {
            }
            finally
            {
                if (myConn != null)
                {
                    myConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Works like loadPic for globalabpermissions_table and extGABDG; removeGABButton_Click
        /// depends on the same Extension alias.
        /// </summary>
        private void loadGAB()
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select ext as Extension from globalabpermissions_table order by ext";

                SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                DataTable myDataTable = new DataTable("HGIn");
                myAdapter.Fill(myDataTable);

                this.extGABDG.ItemsSource = myDataTable.DefaultView;
                myConn.Close();
            }
            catch
            {
            }
            finally
            {
                if (myConn != null)
                {
                    myConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true when at least one 'ALL' row exists; the loop sets the flag for each row
        /// found. Any database error yields false, so loadValues shows the box unchecked.
        /// </summary>
        private bool allPic()
        {
            bool result = false;
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select ext from picturespermissions_table where ext='ALL'";
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    result = true;
                }
                myConn.Close();
            }
            catch
            {
                myConn.Close();
            }
            finally
            {
                myConn.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Makes the same 'ALL' check against globalabpermissions_table.
        /// </summary>
        private bool allGAB()
        {
            bool result = false;
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select ext from globalabpermissions_table where ext='ALL'";
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    result = true;
                }
                myConn.Close();
            }
            catch
            {
                myConn.Close();
            }
            finally
            {
                myConn.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Deleting first keeps one row per extension even if a row already exists; adding "2105"
        /// twice leaves a single row. Each step reloads the grid. A runSQL failure rethrows to the
        /// caller before the insert or reload that would follow.
        /// </summary>
        private void addGABuser(string user)
        {
            deleteGABuser(user);
            runSQL("insert into globalabpermissions_table(ext) values (@ext)", new SqlParameter("@ext", user));
            loadGAB();
        }

        /// <summary>
        /// Removes every row for the extension and refreshes extGABDG.
        /// </summary>
        private void deleteGABuser(string user)
        {
            runSQL("delete from globalabpermissions_table where ext=@ext", new SqlParameter("@ext", user));
            loadGAB();
        }

        /// <summary>
        /// Uses delete-then-insert as in addGABuser, so the picture permission table ends with one
        /// row for the extension added here.
        /// </summary>
        private void addPICuser(string user)
        {
            deletePICuser(user);
            runSQL("insert into picturespermissions_table(ext) values (@ext)", new SqlParameter("@ext", user));
            loadPic();
        }

        private void deletePICuser(string user)
        {
            runSQL("delete from picturespermissions_table where ext=@ext", new SqlParameter("@ext", user));
            loadPic();
        }

        /// <summary>
        /// Grants picture permission to the phone chosen in setPicPhonesComboBox, taking its
        /// extension from the label. addPICuser already removes any existing row, so the row is
        /// present once afterwards whether or not it existed.
        /// </summary>
        private void addPicButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ext = MPF.GetStringInBetween("(", ")", setPicPhonesComboBox.SelectedItem.ToString(), false, false)[0];
                deletePICuser(ext);
                addPICuser(ext);
                loadPic();
            }
            catch
            {
            }
        }

        /// <summary>
        /// After a Yes, deletes the extension of each selected grid row, one statement at a time.
        /// If one delete fails, runSQL shows the error and rethrows: the loop stops, earlier rows
        /// are already gone, and the reload below is skipped.
        /// </summary>
        private void removePicButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extPicDG.SelectedItems.Count > 0)
                {
                    if (MessageBox.Show("Remove these " + extPicDG.SelectedItems.Count.ToString() + " items?", "Confirm Remove", MessageBoxButton.YesNo,MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The grid is reloaded only after the loop, so SelectedItems keeps the
                        // same rows throughout.
                        foreach (DataRowView myDataRowView in extPicDG.SelectedItems)
                        {
                            string ext = myDataRowView.Row["Extension"].ToString();
                            runSQL("delete from picturespermissions_table where ext=@ext", new SqlParameter("@ext", ext));
                        }
                    }
                }
                // Runs even when nothing was selected or No was chosen.
                loadPic();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same flow as addPicButton_Click, for the global address book permission.
        /// </summary>
        private void addGABButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ext = MPF.GetStringInBetween("(", ")", setGABPhonesComboBox.SelectedItem.ToString(), false, false)[0];
                deleteGABuser(ext);
                addGABuser(ext);
                loadGAB();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same flow as removePicButton_Click, against globalabpermissions_table.
        /// </summary>
        private void removeGABButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extGABDG.SelectedItems.Count > 0)
                {
                    if (MessageBox.Show("Remove these " + extGABDG.SelectedItems.Count.ToString() + " items?", "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (DataRowView myDataRowView in extGABDG.SelectedItems)
                        {
                            string ext = myDataRowView.Row["Extension"].ToString();
                            runSQL("delete from globalabpermissions_table where ext=@ext", new SqlParameter("@ext", ext));
                        }
                    }
                }
                loadGAB();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds cidblockvisible_table to extCIDDG with columns Name and Extension, ordered by
        /// name; removeCIDButton_Click reads the Extension column from the selected rows.
        /// </summary>
        private void loadCIDVis()
        {
            SqlConnection myConn = new SqlConnection(MPF.ConnString);
            try
            {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConn;
                myCommand.CommandText = "select name as Name,ext as Extension from cidblockvisible_table order by name";

                SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                DataTable myDataTable = new DataTable("HGIn");
                myAdapter.Fill(myDataTable);

                this.extCIDDG.ItemsSource = myDataTable.DefaultView;
                myConn.Close();
            }
            catch
            {
            }
            finally
            {
                if (myConn != null)
                {
                    myConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds the phone chosen in setCIDPhonesComboBox to cidblockvisible_table. Its item is
        /// "name|number", so Split('|') gives conf[0] as the name and conf[1] as the extension;
        /// "Lobby|2105" becomes name "Lobby" and ext "2105". Deleting by extension first keeps one
        /// row per extension and refreshes its stored name.
        /// </summary>
        private void addCIDButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] conf = setCIDPhonesComboBox.SelectedItem.ToString().Split('|');
                string ext = conf[1];
                runSQL("delete from cidblockvisible_table where ext=@ext", new SqlParameter("@ext", ext));
                runSQL("insert into cidblockvisible_table (ext, name) values (@ext,@name)", new SqlParameter("@ext", conf[1]), new SqlParameter("@name", conf[0]));
                loadCIDVis();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same confirm-and-delete loop as removePicButton_Click, keyed by the Extension
        /// column of extCIDDG.
        /// </summary>
        private void removeCIDButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extCIDDG.SelectedItems.Count > 0)
                {
                    if (MessageBox.Show("Remove these " + extCIDDG.SelectedItems.Count.ToString() + " items?", "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (DataRowView myDataRowView in extCIDDG.SelectedItems)
                        {
                            string ext = myDataRowView.Row["Extension"].ToString();
                            runSQL("delete from cidblockvisible_table where ext=@ext", new SqlParameter("@ext", ext));
                        }
                    }
                }
                loadCIDVis();
            }
            catch
            {
            }
        }
    }
}
