/*
 * Shows the extension-to-name rows of tapinames_table in a grid and lets the user add, rename or
 * delete them. Loading runs on a background task, so every control it touches, including the busy
 * indicator, is reached through the Dispatcher. Saving runs an insert and then an update on the UI
 * thread, and then reloads the grid in the background. Choosing a single grid row copies its
 * extension and name into the edit fields, ready for saving.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;


namespace BriveRia
{
    public partial class SettingsDNMappings : Window
    {

        public SettingsDNMappings()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // The query runs on a thread-pool task so the window stays responsive; this is why
            // loadTapiNames uses Dispatcher.Invoke for every UI access.
            Task.Factory.StartNew(() =>
            {
                loadTapiNames();
            });
        }

        private void loadTapiNames()
        {
            try
            {
                // Any failure in raising the busy flag is ignored, so the query still runs.
                this.Dispatcher.Invoke(() =>
                {
                    setBusyControl.IsBusy = true;
                });
            }
            catch { }


            SqlConnection conn = new SqlConnection(MPF.ConnString);

            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;

                // The aliases Extension and Name are the column names that removeButton_Click and
                // extDG_SelectionChanged read from the selected row views.
                comm.CommandText = "select ext as Extension,name as Name from tapinames_table order by ext";

                SqlDataAdapter da = new SqlDataAdapter(comm);

                DataTable dtDataIn = new DataTable("HGIn");
                da.Fill(dtDataIn);


                // The table is filled off the UI thread and only handed to the grid on the UI
                // thread.
                this.Dispatcher.Invoke(() =>
                {
                    extDG.ItemsSource = dtDataIn.DefaultView;
                }
                );

                conn.Close();
            }
            catch
            {
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }

            // This step runs after a successful load and after a failed one, because the catch
            // above swallows query errors, so the busy indicator is cleared either way.
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    setBusyControl.IsBusy = false;
                });
            }
            catch { }
        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must be non-empty; otherwise the click does nothing.
            if (!(string.IsNullOrEmpty(setExt.Text) || string.IsNullOrEmpty(setName.Text)))
            {
                // The insert runs first, then the update sets the name on every row with this
                // extension, so an extension that already exists also ends up with the typed name.
                // Insert errors are reported and do not stop the update.
                insertname(setExt.Text, setName.Text);
                updatename(setExt.Text, setName.Text);

                // Both statements have already finished on the UI thread before this background
                // reload starts.
                Task.Factory.StartNew(() =>
                {
                    loadTapiNames();
                });

            }
        }

        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (extDG.SelectedItems.Count > 0)
                {
                    var Result = MessageBox.Show("Delete these " + extDG.SelectedItems.Count.ToString() + " items?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (Result == MessageBoxResult.Yes)
                    {
                        foreach (var item in extDG.SelectedItems)
                        {
                            // The Extension alias comes from the load query. Each selected row is
                            // deleted by its own statement, with single quotes doubled inside the
                            // literal.
                            string ext = ((DataRowView)item).Row["Extension"].ToString();

                            MPF.RunSQLScript(MPF.ConnString, "delete from tapinames_table where ext='" + ext.Replace("'", "''") + "'");
                        }

                        // The grid is reloaded only after a confirmed delete.
                        Task.Factory.StartNew(() =>
                        {
                            loadTapiNames();
                        });
                    }
                }
            }
            catch { }
        }

        private void insertname(string ext, string name)
        {

            SqlConnection conn = new SqlConnection(MPF.ConnString);

            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;

                comm.CommandText = "insert into tapinames_table(ext,name) values (@ext,@name)";
                comm.Parameters.AddWithValue("@ext", ext);
                comm.Parameters.AddWithValue("@name", name);

                comm.ExecuteNonQuery();

                conn.Close();
            }
            catch (System.Exception ex)
            {
                conn.Close();
                conn.Dispose();

                // Frame 0 of the exception's trace is the method that threw. Line and column are 0
                // when no file information is available.
                StackTrace trace = new StackTrace(ex, true);
                MPF.report_error("InsertName: An Error was trapped in RALTAVIO Phone System Settings GUI.\r\n" + trace.GetFrame(0).GetMethod().Name
                    + "\r\n" + ex.Message.ToString() + "Line: " + trace.GetFrame(0).GetFileLineNumber() + "Column: " +
                    trace.GetFrame(0).GetFileColumnNumber());
            }
        }

        private void updatename(string ext, string name)
        {

            SqlConnection conn = new SqlConnection(MPF.ConnString);

            try
            {
                conn.Open();

                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;

                // Every row whose ext matches is renamed, not only the first one.
                comm.CommandText = "update tapinames_table set name=@name where ext=@ext";
                comm.Parameters.AddWithValue("@name", name);
                comm.Parameters.AddWithValue("@ext", ext);

                comm.ExecuteNonQuery();

                conn.Close();
            }
            catch (System.Exception ex)
            {
                conn.Close();
                conn.Dispose();

                StackTrace trace = new StackTrace(ex, true);
                MPF.report_error("UpdateName: An Error was trapped in RALTAVIO Phone System Settings GUI.\r\n" + trace.GetFrame(0).GetMethod().Name
                    + "\r\n" + ex.Message.ToString() + "Line: " + trace.GetFrame(0).GetFileLineNumber() + "Column: " +
                    trace.GetFrame(0).GetFileColumnNumber());
            }
        }


        private void extDG_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Only a single selection fills the edit fields, so selecting several rows for
                // deletion leaves the fields unchanged.
                if (extDG.SelectedItems.Count == 1)
                {
                    foreach (var item in extDG.SelectedItems)
                    {
                        DataRowView rv = (DataRowView)item;

                        DataRow row = rv.Row;

                        setExt.Text = row["Extension"].ToString();
                        setName.Text = row["Name"].ToString();
                    }

                }
            }
            catch { }
        }
    }
}
