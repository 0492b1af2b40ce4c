/*
 * Lists, adds and removes scripts stored in a SQL Server table, each script targeted at either an
 * extension or a hunt pilot number. Window_Loaded fills the target-type combo and calls
 * loadScripts, which binds the grid to the table's rows. The add and remove handlers write through
 * runScript and then call loadScripts so the grid matches the table. Each query opens its own
 * connection from MPF.ConnString, so no connection is held between calls.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsScripts.xaml
    /// </summary>
    public partial class SettingsScripts : Window
    {
        public SettingsScripts()
        {
            InitializeComponent();
        }

        private void addVButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The combo holds only EXTENSION and HUNT, set in Window_Loaded, so any choice
                // other than EXTENSION stores the number in the hunt column and leaves ext as an
                // empty string.
                if (dialCombo.SelectedValue.ToString().ToUpper() == "EXTENSION")
                {
                    if (string.IsNullOrEmpty(setNumberDialed.Text) == false)
                    {
                        // The typed number and the script text go in as parameters rather than
                        // being joined into the SQL text.
                        runScript("insert into script_table(ext,hunt,script) values (@number,'',@script)",
                            new System.Data.SqlClient.SqlParameter("@number", setNumberDialed.Text),
                            new System.Data.SqlClient.SqlParameter("@script", scriptText.Text));
                    }
                    else
                    {
                        // No extension defined
                        MessageBox.Show("You need to specify a target extension first");
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(setNumberDialed.Text) == false)
                    {
                        runScript("insert into script_table(ext,hunt,script) values ('',@number,@script)",
                            new System.Data.SqlClient.SqlParameter("@number", setNumberDialed.Text),
                            new System.Data.SqlClient.SqlParameter("@script", scriptText.Text));
                    }
                    else
                    {
                        MessageBox.Show("You need to specify a target hunt pilot number first");
                    }
                }
                // This reload also runs after a validation message, when nothing was inserted.
                loadScripts();
            }
            catch (Exception ex)
            {
                // Database errors from runScript or loadScripts, and a null SelectedValue, all end
                // up here.
                MessageBox.Show("Unable to add the script: " + ex.Message);
            }
        }

        private void removeVButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (scriptsDB.SelectedItems.Count > 0)
                {
                    if (MessageBox.Show("Remove these " + scriptsDB.SelectedItems.Count + " items?", "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Each selected row is deleted with its own command and connection, so
                        // three selected rows open three connections. A failure partway keeps the
                        // earlier deletes and silently skips the rest because of the empty catch.
                        foreach (DataRowView rv in scriptsDB.SelectedItems)
                        {
                            // loadScripts selects rowguid so that each grid row carries the key
                            // used here.
                            string selecteddbpointer = rv.Row["rowguid"].ToString();
                            runScript("delete from script_table where rowguid=@rowguid",
                                new System.Data.SqlClient.SqlParameter("@rowguid", selecteddbpointer));
                        }
                    }
                }
                // The grid reloads even when nothing is selected or the user answers No.
                loadScripts();
            }
            catch { }
        }

        /// <summary>
        /// The using blocks dispose the command and connection even when execution throws. The
        /// exception still reaches the caller's catch.
        /// </summary>
        private void runScript(string sql, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            using (System.Data.SqlClient.SqlConnection Cn = new System.Data.SqlClient.SqlConnection(MPF.ConnString))
            using (System.Data.SqlClient.SqlCommand Cmd = new System.Data.SqlClient.SqlCommand(sql, Cn))
            {
                Cmd.Parameters.AddRange(parameters);
                Cn.Open();
                Cmd.ExecuteNonQuery();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dialCombo.Items.Clear();
            dialCombo.Items.Add("EXTENSION");
            dialCombo.Items.Add("HUNT");
            // Index 0 makes EXTENSION the default target type.
            dialCombo.SelectedIndex = 0;
            loadScripts();
        }

        private void loadScripts()
        {
            System.Data.SqlClient.SqlConnection Cn = new System.Data.SqlClient.SqlConnection(MPF.ConnString);
            try
            {
                Cn.Open();
                // Prep the Work
                System.Data.SqlClient.SqlCommand Cmd = new System.Data.SqlClient.SqlCommand();
                Cmd.Connection = Cn;
                // The Script column shows a fixed placeholder instead of the stored script.
                // Ordering by ext puts rows with an empty ext, such as hunt entries, first.
                Cmd.CommandText = @"select ext as ""Extension"", hunt as ""Hunt Pilot Number"", '<HTML DATA>' as ""Script"", rowguid from script_table order by ext";
                

                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(Cmd);
                DataTable dt = new DataTable("HGIn");
                da.Fill(dt);
                // Binding the DefaultView makes SelectedItems yield DataRowView objects, which
                // removeVButton_Click casts to.
                scriptsDB.ItemsSource = dt.DefaultView;
                Cn.Close();
                return;
            }
            catch
            {
                // On any failure the grid keeps its previous contents and no message is shown.
                return;
            }
            finally
            {
                if (Cn != null)
                    Cn.Dispose();
            }
        }
    }
}
