/*
 * Manages the rows of customobjects_table (number, name, type). The grid is loaded on a background
 * task and reloaded after every add or remove. loadLO fills a DataTable off the UI thread and
 * passes its view to the grid through the Dispatcher, while adds and deletes run on the UI thread
 * with parameterized commands. removeButton_Click reads the number back through the column alias
 * set in loadLO's select, so the two must match.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Management;
using System.Data;
using System.Data.SqlClient;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsLocationObjects.xaml
    /// </summary>
    public partial class SettingsLocationObjects : Window
    {
        public SettingsLocationObjects()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                setTypeComboBox.Items.Clear();
                setTypeComboBox.Items.Add("CELLPHONE");
                setTypeComboBox.Items.Add("CONFERENCE");
                setTypeComboBox.Items.Add("DIRECTED PARK");
                setTypeComboBox.Items.Add("DTMF");
                setTypeComboBox.Items.Add("MEET-ME");
                setTypeComboBox.Items.Add("PHONE");
                setTypeComboBox.Items.Add("QUEUE");
                setTypeComboBox.Items.Add("RINGGROUP");
                setTypeComboBox.Items.Add("HUNTGROUP");
                setTypeComboBox.Items.Add("SPEEDDIAL");
                setTypeComboBox.Items.Add("OTHER");
                // Sets the default type for new entries; the string must equal one of the items
                // added above to be selected.
                setTypeComboBox.SelectedItem = "HUNTGROUP";
            }
            catch { }
            // Loads the grid off the UI thread; loadLO turns the busy indicator on and off through
            // the Dispatcher.
            Task tnew = Task.Factory.StartNew(() => loadLO());
        }

        private void loadLO()
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                    {
                        setBusyControl.IsBusy = true;
                    });
            }
            catch { }
            using (SqlConnection conn = new SqlConnection(MPF.ConnString))
            {
                try
                {
                    String tsql = "";
                    // The column aliases become the grid headers and are the names
                    // removeButton_Click uses to read a row's number.
                    tsql = "select number as \"Location Object Number\",name as \"Location Object Name\",devicetype as \"Location Object Type\" from customobjects_table order by devicetype,name";
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = tsql;
                    SqlDataAdapter adapt;
                    adapt = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable("HGIn");
                    adapt.Fill(dt);
                    this.Dispatcher.Invoke(() =>
                    {
                        // Only the view assignment needs the UI thread, since the fill has already
                        // run on the background thread; if the query fails, the grid keeps its
                        // previous contents.
                        extDG.ItemsSource = dt.DefaultView;
                    });
                    conn.Close();
                }
                catch
                { }
                finally
                {
                    if (conn != null)
                        conn.Dispose();
                }
            }
            try
            {
                // Runs after a failed load too, so the busy indicator is cleared either way.
                this.Dispatcher.Invoke(() =>
                    {
                        setBusyControl.IsBusy = false;
                    });
            }
            catch { }
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(setName.Text) && !String.IsNullOrEmpty(setNumber.Text))
                {
                    using (SqlConnection conn = new SqlConnection(MPF.ConnString))
                    {
                        conn.Open();
                        SqlCommand cmd = new SqlCommand("insert into customobjects_table(number, name, devicetype) values (@number, @name, @devicetype)", conn);
                        cmd.Parameters.AddWithValue("@number", setNumber.Text);
                        // Apostrophes are stripped from the name before the insert, e.g. "Lobby's
                        // Phone" is stored as "Lobbys Phone"; the number is stored as typed.
                        cmd.Parameters.AddWithValue("@name", setName.Text.Replace("'", ""));
                        cmd.Parameters.AddWithValue("@devicetype", setTypeComboBox.SelectedItem.ToString());
                        cmd.ExecuteNonQuery();
                    }
                    // The fields are cleared and the grid reloaded only after the insert succeeds;
                    // if the insert fails, the exception is swallowed and the typed values remain.
                    setName.Text = "";
                    setNumber.Text = "";
                    Task tnew = Task.Factory.StartNew(() => loadLO());
                }
                else
                {
                    MessageBox.Show("Please fill out all of the required fields first");
                }
            }
            catch { }
        }

        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extDG.SelectedItems.Count > 0)
                {
                    // Deletes by number on a new connection for each selected row, so every row
                    // sharing a selected number is removed as well.
                    if (MessageBox.Show("Delete these " + extDG.SelectedItems.Count.ToString() + " items?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (Object selectedItem in extDG.SelectedItems)
                        {
                            String name = ((DataRowView)selectedItem).Row["Location Object Number"].ToString();
                            using (SqlConnection conn = new SqlConnection(MPF.ConnString))
                            {
                                conn.Open();
                                SqlCommand cmd = new SqlCommand("delete from customobjects_table where number=@number", conn);
                                cmd.Parameters.AddWithValue("@number", name);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // The grid is reloaded once after all deletions; if a delete throws, the
                        // remaining rows and the reload are skipped.
                        Task tnew = Task.Factory.StartNew(() => loadLO());
                    }
                }
            }
            catch { }
        }
    }
}
