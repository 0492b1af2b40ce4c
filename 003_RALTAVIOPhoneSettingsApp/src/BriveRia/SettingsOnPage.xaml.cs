/*
 * Window for on-page settings. It stores the OnPageField choice from a fixed three-item combo and
 * manages rows of onpagegroups_table. loadLO reads the groups on a pool thread and hands them to
 * the grid through the Dispatcher. The add and remove handlers write with parameterized SQL on the
 * UI thread, then start loadLO again to refresh the grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsOnpage.xaml
    /// </summary>
    public partial class SettingsOnPage : Window
    {

        public SettingsOnPage()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                adCombo.Items.Clear();
                adCombo.Items.Add("Pager");
                adCombo.Items.Add("Custom");
                adCombo.Items.Add("Email");
                // If the stored key is not exactly Pager, Custom or Email, no item is selected.
                adCombo.SelectedItem = MPF.GetKey("OnPageField");
            }
            catch { }
            try
            {
                Task.Factory.StartNew(() => { loadLO(); });
           
            }
            catch { }

        }
        private void adCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A null selection makes ToString throw, so nothing is written in that case.
                MPF.SetKey("OnPageField", adCombo.SelectedItem.ToString());
            }
            catch { }
        }
        private void loadLO()
        {

            try
            {
                // Runs on a pool thread, so the busy flag and the grid are set through synchronous
                // Dispatcher.Invoke calls. The final reset sits outside the using block, so it
                // runs even when the query fails.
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
                    // The columns are aliased to Name and Description, and removeButton_Click
                    // reads the Name column of the selected rows.
                    sc.CommandText = "select name as Name,description as Description from onpagegroups_table order by name";
                    SqlDataAdapter da = new SqlDataAdapter(sc);
                    DataTable dt = new DataTable("HGIn");
                    da.Fill(dt);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.extDG.ItemsSource = dt.DefaultView;
                    }
                    ));

                    connection.Close();
                }
                catch { }
            }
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

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both fields are required. Single quotes are removed from the description before
                // it is stored; the group name is stored as typed.
                if (!String.IsNullOrEmpty(this.setGroup.Text) && !String.IsNullOrEmpty(this.setDesc.Text))
                {
                    using (SqlConnection connection = new SqlConnection(MPF.ConnString))
                    {
                        connection.Open();
                        SqlCommand sc = new SqlCommand("insert into onpagegroups_table(name, description) values (@name, @description)", connection);
                        sc.Parameters.AddWithValue("@name", this.setGroup.Text);
                        sc.Parameters.AddWithValue("@description", this.setDesc.Text.Replace("'", ""));
                        sc.ExecuteNonQuery();
                    }
                    // The fields are cleared and the grid reloaded only after the insert succeeds;
                    // a failing insert skips both.
                    this.setGroup.Text = "";
                    this.setDesc.Text = "";
                    Task.Factory.StartNew(() => { loadLO(); });
              
                }
                else
                    MessageBox.Show("Please fill out all of the required fields first");
            }
            catch { }
        }

        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The confirmation prompt shows how many rows are selected.
                if (this.extDG.SelectedItems.Count > 0)
                    if (MessageBox.Show("Delete these " + this.extDG.SelectedItems.Count.ToString() + " items?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (Object selecteditem in this.extDG.SelectedItems)
                        {
                            DataRow dr = ((DataRowView)selecteditem).Row;
                            String name = dr["Name"].ToString();
                            // Each row gets its own connection and a delete by name, so every
                            // group row with that name is removed. An exception stops the
                            // remaining deletes and the reload.
                            using (SqlConnection connection = new SqlConnection(MPF.ConnString))
                            {
                                connection.Open();
                                SqlCommand sc = new SqlCommand("delete from onpagegroups_table where name=@name", connection);
                                sc.Parameters.AddWithValue("@name", name);
                                sc.ExecuteNonQuery();
                            }
                        }
                        // The grid is reloaded once, after all deletes have run.
                        Task.Factory.StartNew(() => { loadLO(); });

                    }
            }
            catch { }
        }



    }
}
