/*
 * Lets a user attach pictures to directory entries and save them through MPF.saveSQLImage, either
 * one at a time from a local file or in bulk from a folder or a URL pattern. On load the window
 * fills the key-type combo boxes and the entry list from the database, and restores the last URL
 * pattern. Picking an entry copies it into imgTag and previews its stored image. The file button
 * loads a picture into the shared bm field, which sendPic_Click encodes and saves under imgTag.
 * Bulk imports run on a background task and route every control read and write through the
 * Dispatcher, putting each queried key in place of the "[replace]" token in the filename or URL
 * pattern.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BriveRia
{
    /// <summary>
    /// Interaction logic for SettingsImages.xaml
    /// </summary>
    public partial class SettingsImages : Window
    {
        /// <summary>
        /// Holds the picture last chosen by getPicFromFile_Click and is what sendPic_Click encodes;
        /// it starts as an unloaded BitmapImage until a file is picked.
        /// </summary>
        BitmapImage bm = new BitmapImage();

        public SettingsImages()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // loadUsers also selects the first entry, which fires
            // setUsersComboBox_SelectionChanged and shows that entry's preview.
            loadUsers();
            try
            {
                // Restores the pattern that getURL_Click saves under the same key; if the read
                // throws, the default pattern is used instead.
                urlTag.Text = MPF.GetKey("LastPicUrl");
            }
            catch
            {
                urlTag.Text = "http://url.com/images/[replace].jpg";
            }
            try
            {
                // An empty saved value also falls back to the default pattern, which contains the
                // [replace] token that getFromURL substitutes.
                if (String.IsNullOrEmpty(urlTag.Text))
                {
                    urlTag.Text = "http://url.com/images/[replace].jpg";
                }
            }
            catch { }
        }

        private void getPicFromFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

                // The size in the title is not enforced; the picture is loaded at whatever size
                // the file has.
                dlg.Title = "Select a custom logo (32x32)";

                dlg.Filter = "All supported graphics|*.jpg;*.jpeg;*.png|" +
                "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|" +
                "Portable Network Graphic (*.png)|*.png";


                if (dlg.ShowDialog() == true)
                {
                    // Replaces the shared bm so that a later sendPic_Click uploads this picture; a
                    // cancelled dialog leaves the previous picture in place.
                    bm = new BitmapImage(new Uri(dlg.FileName));
                    imgPreview.Source = bm;
                }
            }
            catch { }
        }

        private void sendPic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is uploaded unless imgTag holds a key, which is normally set by picking
                // an entry in setUsersComboBox.
                if (!String.IsNullOrEmpty(imgTag.Text))
                {
                    BitmapSource source = bm;
                    // The picture is re-encoded as PNG whatever its source format, so a single
                    // upload always stores PNG bytes.
                    BitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(source));

                    using (MemoryStream ms = new MemoryStream())
                    {
                        encoder.Save(ms);

                        // The image is saved under the text in imgTag. If encoding or saving
                        // throws, the catch skips the message and leaves imgTag unchanged.
                        MPF.saveSQLImage(imgTag.Text, ms.ToArray());

                        System.Windows.MessageBox.Show("Image Uploaded");

                        // Clearing imgTag blocks a repeat upload until another entry is chosen.
                        imgTag.Text = "";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills both key-type combo boxes with the same three choices, then loads the entry list.
        /// Each stage has its own error handling, so a database failure still leaves the combo
        /// boxes filled.
        /// </summary>
        private void loadUsers()
        {
            try
            {
                 setfileComboBox.Items.Clear();
                setfile2ComboBox.Items.Clear();
                setfileComboBox.Items.Add("Extension");
                setfileComboBox.Items.Add("Name");
                setfileComboBox.Items.Add("UPN");
                setfileComboBox.SelectedIndex = 0;
                setfile2ComboBox.Items.Add("Extension");
                setfile2ComboBox.Items.Add("Name");
                setfile2ComboBox.Items.Add("UPN");
                setfile2ComboBox.SelectedIndex = 0;
            }
            catch { }

            setUsersComboBox.Items.Clear();
            String temp = "";
            using (SqlConnection conn = new SqlConnection(MPF.ConnString))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd2 = new SqlCommand();
                    cmd2.Connection = conn;
                    // The union returns one string column: device numbers and names not in
                    // DI_Medical_ptTable, AD extensions that are not already a device number, and
                    // all non-empty AD names. UNION also drops duplicate values.
                    cmd2.CommandText = "select number from devices_table where number not in (select ext from DI_Medical_ptTable) union select name from devices_table where number not in (select ext from DI_Medical_ptTable) union select ext from AD_table where LEN(ext) >0 and ext not in (select number from devices_table) union select name from AD_table where LEN(name)>0";
                    SqlDataReader dr1 = null;
                    dr1 = cmd2.ExecuteReader();

                    while (dr1.Read())
                    {
                        // GetString needs a non-NULL string value; if a row fails here, the catch
                        // closes the connection and the list keeps only the rows read before it.
                        temp = (dr1.GetString(0).ToString().Trim());
                        setUsersComboBox.Items.Add(temp);
                    }

                    conn.Close();
                }
                catch
                {
                    conn.Close();
                }
            }
            try
            {
                setUsersComboBox.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Runs on a background task. For each key from the query matching the chosen key type, it
        /// builds a filename from fileTag's pattern, loads folder plus that filename as a picture,
        /// re-encodes it as PNG and saves it under the key. A key whose file cannot be loaded is
        /// skipped without notice.
        /// </summary>
        private void getFromFiles(string folder)
        {
            BitmapImage tempPic = new BitmapImage();
            string fFormat = "Extension";
            string fname = "";
            try
            {
                // WPF controls can only be read on the UI thread, so the selected key type and
                // pattern are copied into locals through Dispatcher.Invoke before any database
                // work.
                this.Dispatcher.Invoke(() =>
                            {
                                fFormat = setfileComboBox.SelectedItem.ToString();
                                fname = fileTag.Text;
                                setBusyControl.BusyContent = "Scanning Folder...";
                                setBusyControl.IsBusy = true;
                            });
             }
            catch { }
            String tempName = "";
            int found = 0;
            using (SqlConnection conn = new SqlConnection(MPF.ConnString))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // This union is kept only when the selected text matches none of the three
                    // types; each known type replaces it with a query that returns just that kind
                    // of key.
                    cmd.CommandText = "select number from devices_table where number not in (select ext from DI_Medical_ptTable) union select name from devices_table where number not in (select ext from DI_Medical_ptTable) union select ext from AD_table where LEN(ext) >0 and ext not in (select number from devices_table) union select name from AD_table where LEN(name)>0";
                    if (fFormat == "Extension")
                        cmd.CommandText = "select number from devices_table where number not in (select ext from DI_Medical_ptTable) union select ext from AD_table where LEN(ext) >0 and ext not in (select number from devices_table)";
                    if (fFormat == "Name")
                        cmd.CommandText = "select name from devices_table where number not in (select ext from DI_Medical_ptTable) union select name from AD_table where LEN(name) > 0 and ext not in (select number from devices_table)";
                    if (fFormat == "UPN")
                        cmd.CommandText = "select upn,name from ad_table where len(upn) > 0";

                    SqlDataReader dr2 = null;
                    dr2 = cmd.ExecuteReader();
                    while (dr2.Read())
                    {
                    try
                    {
                        // For UPN only the part before '@' goes into the filename, e.g.
                        // 'user@domain' with pattern [replace].png gives user.png.
                        if (fFormat == "UPN")
                            tempName = fname.Replace("[replace]", dr2.GetString(0).ToString().Split('@')[0]);
                        else
                            tempName = fname.Replace("[replace]", dr2.GetString(0).ToString());

                        try
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                // Invoke is synchronous, so each status update waits for the UI
                                // thread before the file is tried.
                                setBusyControl.BusyContent = "Checking for " + tempName + "...";
                            });
                        }
                        catch { }
                        try
                        {
                            // getFolder_Click already appended a backslash to folder, so the path
                            // is a plain concatenation; a file that cannot be loaded throws and
                            // the row is skipped.
                            tempPic = new BitmapImage(new Uri(folder + tempName));
                            if (tempPic != null)
                            {
                                // found is raised as soon as the picture loads, before encoding
                                // and saving.
                                found++;
                                BitmapSource source = tempPic;
                                BitmapEncoder encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(source));

                                using (MemoryStream ms = new MemoryStream())
                                {
                                    encoder.Save(ms);
                                    // In UPN mode the image is keyed by the name in column 1;
                                    // otherwise it is keyed by the same value used in the
                                    // filename.
                                    if (fFormat == "UPN")
                                        MPF.saveSQLImage(dr2.GetString(1).ToString(), ms.ToArray());
                                    else
                                        MPF.saveSQLImage(dr2.GetString(0).ToString(), ms.ToArray());
                                }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
                    conn.Close();
                }
                catch
                {
                    conn.Close();
                }
            }
			    
			    try
			            {
			                this.Dispatcher.Invoke(() =>
			                {
			                    // Clears the busy indicator and reports the count on the UI
			                    // thread, both after the reader finishes and after a failed query.
			                    setBusyControl.BusyContent = "Finshing Up...";
				                setBusyControl.IsBusy = false;
				                System.Windows.MessageBox.Show(found.ToString() + " Images found and uploaded");
			                });
			            }
			            catch { }
        }

        /// <summary>
        /// Follows the same flow as getFromFiles, but urlTag holds a URL pattern. Each key fills
        /// [replace], the URL is downloaded with WebClient, and the raw bytes are saved if they
        /// decode as an image.
        /// </summary>
        private void getFromURL(string folder)
        {
            BitmapImage tempPic = new BitmapImage();
            string fFormat = "Extension";
            string fname = "";
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    // The URL import reads its key type from setfile2ComboBox, separate from the
                    // folder import's combo box.
                    fFormat = setfile2ComboBox.SelectedItem.ToString();
                    fname = urlTag.Text;
                    setBusyControl.BusyContent = "Scanning url...";
                    setBusyControl.IsBusy = true;
                });
            }
            catch { }
            String tempName = "";
            int found = 0;
            using (SqlConnection conn = new SqlConnection(MPF.ConnString))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select number from devices_table where number not in (select ext from DI_Medical_ptTable) union select name from devices_table where number not in (select ext from DI_Medical_ptTable) union select ext from AD_table where LEN(ext) >0 and ext not in (select number from devices_table) union select name from AD_table where LEN(name)>0";
                    if (fFormat=="Extension")
                        cmd.CommandText = "select number from devices_table where number not in (select ext from DI_Medical_ptTable) union select ext from AD_table where LEN(ext) >0 and ext not in (select number from devices_table)";
                    if (fFormat == "Name")
                        cmd.CommandText = "select name from devices_table where number not in (select ext from DI_Medical_ptTable) union select name from AD_table where LEN(name) > 0 and ext not in (select number from devices_table)";
                    if (fFormat == "UPN")
                        cmd.CommandText = "select upn,name from ad_table where len(upn) > 0";

                    SqlDataReader dr2 = null;
                    dr2 = cmd.ExecuteReader();
                    while (dr2.Read())
                    {
                    try
                    {
                        if (fFormat == "UPN")
                            tempName = fname.Replace("[replace]", dr2.GetString(0).ToString().Split('@')[0]);
                        else
                            tempName = fname.Replace("[replace]", dr2.GetString(0).ToString());

                        try
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                setBusyControl.BusyContent = "Checking for " + tempName + "...";
                            });
                        }
                        catch { }
                        try
                        {
                            using (WebClient client = new WebClient())
                            {
                                // Downloads the whole response into memory; an HTTP error status
                                // makes WebClient throw, and the key is skipped.
                                byte[] tImageData = client.DownloadData(tempName);

                                // Unlike the folder import, the bytes are stored as downloaded,
                                // not re-encoded, so a JPEG stays JPEG. GetImageFileExtension
                                // returns "ERROR" when no decoder accepts the data.
                                if (IsValidImage(tImageData) && GetImageFileExtension(tImageData) != "ERROR")
                                {
                                    if (fFormat == "UPN")
                                        MPF.saveSQLImage(dr2.GetString(1).ToString(), tImageData);
                                    else
                                        MPF.saveSQLImage(dr2.GetString(0).ToString(), tImageData);
                                    // Here found is raised only after the save returns.
                                    found++;
                                }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
                    conn.Close();
                }
                catch
                {
                    conn.Close();
                }
            }
               try
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    setBusyControl.BusyContent = "Finshing Up...";
                                    setBusyControl.IsBusy = false;
                                    System.Windows.MessageBox.Show(found.ToString() + " Images found and uploaded");
                                });
                            }
                            catch { }
        }

        /// <summary>
        /// Detects the format by letting WPF choose a decoder for the bytes and mapping the decoder
        /// type to an extension. Data that no decoder accepts throws and yields "ERROR"; a decoder
        /// type not listed yields an empty string.
        /// </summary>
        private string GetImageFileExtension(byte[] plateImage)
        {
            try
            {
                string extension = string.Empty;

                using (Stream stream = new MemoryStream(plateImage))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);

                    if (decoder is BmpBitmapDecoder) extension = ".bmp";
                    else if (decoder is GifBitmapDecoder) extension = ".gif";
                    else if (decoder is IconBitmapDecoder) extension = ".ico";
                    else if (decoder is JpegBitmapDecoder) extension = ".jpg";
                    else if (decoder is PngBitmapDecoder) extension = ".png";
                    else if (decoder is TiffBitmapDecoder) extension = ".tiff";
                    else if (decoder is WmpBitmapDecoder) extension = ".wmp";
                }
                return extension;
            }
            catch { }
            return "ERROR";
        }

        /// <summary>
        /// Downloads url into memory, following redirects, then writes the bytes to file_name.
        /// </summary>
        private void save_file_from_url(string file_name, string url)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            HttpWebRequest rq = WebRequest.Create(url) as HttpWebRequest;
            rq.AllowAutoRedirect = true;

            byte[] srcByte;

            WebResponse wr = rq.GetResponse();
            using (BinaryReader barImg = new BinaryReader((wr.GetResponseStream())))
            {
                // ReadBytes stops at the end of the stream or at 500,000,000 bytes, whichever
                // comes first.
                srcByte = barImg.ReadBytes(500000000);
                barImg.Close();
            }

            wr.Close();
            // FileMode.Create replaces any existing file at that path.
            FileStream fstrm = new FileStream(file_name, FileMode.Create);
            BinaryWriter bWrtr = new BinaryWriter(fstrm);
            try
            {
                bWrtr.Write(srcByte);
            }
            finally
            {
                fstrm.Close();
                bWrtr.Close();
            }
        }

        /// <summary>
        /// Copies the chosen entry into imgTag, the key sendPic_Click saves under, then previews
        /// the stored image, or the bundled placeholder when MPF.getimageFromSQL returns null.
        /// </summary>
        private void setUsersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                imgTag.Text = setUsersComboBox.SelectedItem.ToString();
                if (MPF.getimageFromSQL(imgTag.Text) != null)
                    imgPreview.Source = MPF.getimageFromSQL(imgTag.Text);
                else
                    imgPreview.Source = new BitmapImage(new Uri("pack://application:,,,/Images/nopicture-large.png", UriKind.RelativeOrAbsolute));
            }
            catch { }
        }

        /// <summary>
        /// Runs the folder import on a separate task so the window stays responsive while the busy
        /// indicator is shown.
        /// </summary>
        private void getFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The trailing backslash is needed because getFromFiles joins folder and
                    // filename directly.
                    Task tnew = Task.Factory.StartNew(() => getFromFiles(dialog.SelectedPath +"\\"));
                }
            }
            catch { }
        }

        private void getURL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saves the pattern before importing so that Window_Loaded restores it next time,
                // even if the import finds nothing.
                MPF.SetKey("LastPicUrl", urlTag.Text);
            } catch {}
                Task tnew = Task.Factory.StartNew(() => getFromURL(""));
        }

        /// <summary>
        /// Returns false only when assigning the stream throws ArgumentException. Any other
        /// exception reaches the caller, whose catch skips that key.
        /// </summary>
        private bool IsValidImage(byte[] bytes)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                    new BitmapImage().StreamSource = ms;
            }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }

    }
}
