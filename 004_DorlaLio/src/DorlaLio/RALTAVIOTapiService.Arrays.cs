/*
 * Builds the service's in-memory lookup tables from the RALTAVIO SQL database, picks redirect
 * targets for calls, and sends alerts when emergency or dial-match calls are detected. Each load
 * method opens its own connection, counts a table's rows, then reads them into a fixed-size array
 * on MPF that the rest of the service reads. The notification methods gather call details,
 * getADForExt results and AXL details into one text. They deliver it by e-mail, instant message or
 * phone message, depending on registry settings and database rules. The deployment methods compare
 * a published version with local installer files and, when they differ, download and store the new
 * installers through MPF.saveSQLBLOB. Most steps swallow their own exceptions, so a failure
 * usually leaves earlier results in place rather than stopping the caller.
 */
namespace DorlaLio
{
    using System.ServiceProcess;
    using DR;
    using JulMar.Atapi;
    using System;
    using System.Data.SqlClient;
    using System.IO;
    using agsXMPP;
    using System.Security.Cryptography;
    using System.Management.Instrumentation;
    using System.Runtime;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Management;
    using System.Configuration.Assemblies;
    using System.Threading;
    using PhoneNumbers;
    using Microsoft.Win32;
    using System.Linq;
    
    public partial class RALTAVIOTapiService:ServiceBase
    {
       /// <summary>
       /// Returns the redirect target for a call, or an empty string when redirection is off or no
       /// rule applies. It works only on the cached redirectRules list, so this method does no
       /// database access.
       /// </summary>
       private string checkredirect(TapiCall e)
        {
            // Stays empty when no rule is chosen, and the second pass below can only pick a rule
            // while it is still empty.
            string newtar="";
		    // The registry value must be exactly "1"; any other value skips both passes. A missing
		    // value makes ToString throw outside any try here, so that exception reaches the
		    // caller.
		    if (MyRegKey.GetValue("EnableRedirect").ToString()=="1")
		    {
			try
			{
                // First pass: among the rules whose Regexp matches the called number through the
                // Like extension, the one whose pattern sorts first as a string wins, and the loop
                // stops at that first item. Example: if matching patterns "A1" and "B7" both
                // apply, the rule with "A1" is used. An exception during this pass is swallowed
                // before anything is assigned, leaving newtar empty so the fallback still runs.
                foreach (cacheRedirect re in redirectRules.Where(q => e.CalledId.Like(q.Regexp)).OrderBy(q => q.Regexp))
                {
                    newtar = re.To;
                    break;
                }
			}
			catch(Exception)
			{
			}

            try
            {
                // Fallback pass: rules with an empty Regexp act as defaults, and the one whose
                // Devpin sorts first is used. The IsNullOrEmpty(newtar) test sits inside the
                // filter, so when the first pass already chose a target no rule qualifies and the
                // loop body never runs.
                foreach (cacheRedirect re in redirectRules.Where(q => String.IsNullOrEmpty(newtar) && String.IsNullOrEmpty(q.Regexp)).OrderBy(q => q.Devpin))
                {
                    newtar = re.To;
                    break;
                }
            }
            catch { }

		}
		return newtar;
	}

        
        /// <summary>
        /// Reloads MPF.namesArray with one row per tapinames_table record, ext in column 0 and name
        /// in column 1. The array is replaced only when the query returns rows, so an empty table
        /// or a failed connection keeps the previous contents.
        /// </summary>
        private void loadNamestoArray(object data)
        {
            // Every load builds its own connection from the server address and credentials held in
            // MPF, so changes to those values take effect on the next load.
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
        
            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                // The count is read first because the two-dimensional array must be sized before
                // any row is read. Example: 40 rows in the table give a string[40, 2].
                myScalarQuery.CommandText = "select count(*) from tapinames_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select ext,name from tapinames_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                // With no rows the old array stays in place; only a non-empty result replaces it.
                if (MyDataReader.HasRows)
                {
                    // The new array is assigned to MPF before it is filled, so code reading
                    // MPF.namesArray during the loop sees the rows not yet read as null.
                    MPF.namesArray = new string[rows, 2];
                    int cnt = 0;
                    // If the table gained rows after the count, cnt reaches the array length. The
                    // write and the "" write in its catch both throw IndexOutOfRangeException, and
                    // the outer catch ends the load with the rows read so far. If the table lost
                    // rows, the trailing entries stay null.
                    while (MyDataReader.Read())
                    {
                        // A NULL or non-string value makes GetString throw; the field is then
                        // stored as an empty string, so one bad field does not stop the load.
                        try { MPF.namesArray[cnt, 0] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.namesArray[cnt, 0] = ""; }

                        try { MPF.namesArray[cnt, 1] = MyDataReader.GetString(1).ToString(); }
                        catch { MPF.namesArray[cnt, 1] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                // Any failure in the connection, the count or the row loop lands here; the
                // connection is closed and disposed, and finally disposes it again.
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }    
 
        }


        
        /// <summary>
        /// Same load pattern as loadNamestoArray, filling MPF.devicesArray from devices_table with
        /// number in column 0 and name in column 1.
        /// </summary>
        private void loadDevicestoArray(object data)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
        
            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from devices_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select number,name from devices_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    // Sized by the count taken above; a row beyond that count ends the load
                    // through the outer catch.
                    MPF.devicesArray = new string[rows, 2];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.devicesArray[cnt, 0] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.devicesArray[cnt, 0] = ""; }

                        try { MPF.devicesArray[cnt, 1] = MyDataReader.GetString(1).ToString(); }
                        catch { MPF.devicesArray[cnt, 1] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }    
 
        }

        
        /// <summary>
        /// Fills MPF.locArray from tapilocations_table: column 0 holds the location, and columns 1
        /// and 2 hold startnum and endnum as decimal strings.
        /// </summary>
        private void loadLoctoArray(object data)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
        
            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from tapilocations_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select location,startnum,endnum from tapilocations_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    MPF.locArray = new string[rows, 3];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.locArray[cnt, 0] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.locArray[cnt, 0] = ""; }

                        // GetInt64 needs a bigint column; a NULL or a column of another type
                        // throws and leaves an empty string. Example: a startnum of 5000 is stored
                        // as "5000".
                        try { MPF.locArray[cnt, 1] = MyDataReader.GetInt64(1).ToString(); }
                        catch { MPF.locArray[cnt, 1] = ""; }

                        try { MPF.locArray[cnt, 2] = MyDataReader.GetInt64(2).ToString(); }
                        catch { MPF.locArray[cnt, 2] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }    
 
        }


        /// <summary>
        /// Fills MPF.vmArray from voicemail_table with extension in column 0 and vmnew in column 1,
        /// both read as strings.
        /// </summary>
        private void loadVMtoArray(object data)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from voicemail_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select extension,vmnew from voicemail_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    MPF.vmArray = new string[rows, 2];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.vmArray[cnt, 0] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.vmArray[cnt, 0] = ""; }

                        // vmnew must be a string column; a NULL or any other type is stored as an
                        // empty string.
                        try { MPF.vmArray[cnt, 1] = MyDataReader.GetString(1).ToString(); }
                        catch { MPF.vmArray[cnt, 1] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }    

        }


        /// <summary>
        /// Fills MPF.slArray from sharedlines_table with name, address and ext in columns 0 to 2.
        /// </summary>
        private void loadSLtoArray(object data)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from sharedlines_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select name,address,ext from sharedlines_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    MPF.slArray = new string[rows, 3];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.slArray[cnt, 0] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.slArray[cnt, 0] = ""; }

                        try { MPF.slArray[cnt, 1] = MyDataReader.GetString(1).ToString(); }
                        catch { MPF.slArray[cnt, 1] = ""; }

                        try { MPF.slArray[cnt, 2] = MyDataReader.GetString(2).ToString(); }
                        catch { MPF.slArray[cnt, 2] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }

        }


        /// <summary>
        /// Rebuilds MPF.meetmeArray with the number of every customobjects_table row whose
        /// devicetype is MEET-ME. It uses Clear and Add, so no row count is taken first.
        /// </summary>
        private void loadMeetMetoArray(object data)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            try
            {
                // The list is cleared before connecting. A failed connection or query leaves it
                // empty, and a failure part-way leaves only the numbers read so far.
                MPF.meetmeArray.Clear();
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select number from customobjects_table where devicetype='MEET-ME'";
                SqlDataReader MyDataReader = null;
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    while (MyDataReader.Read())
                    {
                        // Unlike the array loaders, there is no per-field catch: a NULL number
                        // throws, ends the read and keeps the numbers added before it.
                        MPF.meetmeArray.Add(MyDataReader.GetString(0).ToString());
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }

        }


        /// <summary>
        /// Fills MPF.cidArray from cidlookup_table, pairing cid in column 0 with cidname in column
        /// 1.
        /// </summary>
        private void loadCIDtoArray(object data)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from cidlookup_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select cid,cidname from cidlookup_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    MPF.cidArray = new string[rows, 2];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.cidArray[cnt, 0] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.cidArray[cnt, 0] = ""; }

                        try { MPF.cidArray[cnt, 1] = MyDataReader.GetString(1).ToString(); }
                        catch { MPF.cidArray[cnt, 1] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }


        }

        /// <summary>
        /// Fills the one-dimensional MPF.treatasArray with the ext of each treatasshared_table row.
        /// </summary>
        private void loadTreatAstoArray(object data) 
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from treatasshared_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select ext from treatasshared_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    // One column only, so a plain string[rows] is enough; an empty table leaves
                    // the previous array unchanged.
                    MPF.treatasArray = new string[rows];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.treatasArray[cnt] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.treatasArray[cnt] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }

        }


        /// <summary>
        /// Same as loadTreatAstoArray, but reads treatashunt_table into MPF.treatasHuntArray.
        /// </summary>
        private void loadTreatAsHunttoArray(object data) 
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            int rows = 0;
            SqlDataReader MyDataReader = null;
            try
            {
                conn.Open();
                SqlCommand myScalarQuery;
                myScalarQuery = new SqlCommand();
                myScalarQuery.Connection = conn;
                myScalarQuery.CommandText = "select count(*) from treatashunt_table";
                rows = Convert.ToInt32(myScalarQuery.ExecuteScalar());
                conn.Close();
                conn.Open();
                myScalarQuery.CommandText = "select ext from treatashunt_table";
                MyDataReader = myScalarQuery.ExecuteReader();
                if (MyDataReader.HasRows)
                {
                    MPF.treatasHuntArray = new string[rows];
                    int cnt = 0;
                    while (MyDataReader.Read())
                    {
                        try { MPF.treatasHuntArray[cnt] = MyDataReader.GetString(0).ToString(); }
                        catch { MPF.treatasHuntArray[cnt] = ""; }

                        cnt++;
                    }
                }
                conn.Close();

            }
            catch
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }

        }
        
	/// <summary>
	/// Sends the emergency alert built from two pairs of values, C1 with C2 and C3 with C4. The
	/// text goes to the phone message system when enabled and by e-mail to the Email911 recipients.
	/// Only the e-mail text gets the getADForExt and AXL details for C1 and C3.
	/// </summary>
	private void Notify911(string C1, string C2, string C3, string C4)
	{
		
		MPF.report_error("Detected Call Notification");
		// The registry EmergencyMessage heads the text. A missing value makes ToString throw
		// outside any try, so the exception leaves the method before anything is sent.
		string msg = MyRegKey.GetValue("EmergencyMessage").ToString()+ ".  See Details Below.\r\n\r\n";
		// Example: C1="2001", C2="Desk", C3="3002", C4="Lab" add the lines "2001 - Desk" and "3002
		// - Lab" under the header.
		msg = msg + C1 + " - " + C2 + "\r\n";
		msg = msg + C3 + " - " + C4 + "\r\n";
		if (MPF.EnablePhoneMessages)
		{
			try
			{
				// The phone message text collapses the blank line after the header into a single
				// line break. The EmergencyMessage value is also passed in two other argument
				// positions, and the last argument is "911".
				MPF.PMInsertMessage("", 
				"", 
				"", 
				"", 
				"", 
				MyRegKey.GetValue("EmergencyMessage").ToString(), 
				msg.Replace("\r\n\r\n", "\r\n"), 
				MyRegKey.GetValue("EmergencyMessage").ToString(),
				"", "", "", "911");
			}
			catch
			{
			}
		}
		try
		{
			// MPF.Email911 is refreshed from the registry on every alert; if the read throws,
			// MPF.Email911 keeps its previous value.
			MPF.Email911 = MyRegKey.GetValue("Email911").ToString();
			if (!string.IsNullOrEmpty(MPF.Email911))
			{
				try
				{
					// Lookups are done for C1 and C3 only, and each non-empty result is appended
					// under its own heading.
					string xmpdetails = getADForExt(C1);
					if (!string.IsNullOrEmpty(xmpdetails))
					{
						msg = msg + "\r\n\r\n" + "Information retrieved from Microsoft Active Directory (LDAP)\r\n" + xmpdetails;
					}
					xmpdetails = getADForExt(C3);
					if (!string.IsNullOrEmpty(xmpdetails))
					{
						msg = msg + "\r\n\r\n" + "Information retrieved from Microsoft Active Directory (LDAP)\r\n" + xmpdetails;
					}
				}
				catch
				{
				}
				// AXL lookups run even when getADForExt returned data, so one value can contribute
				// two blocks. An exception for C1 skips the C3 lookup in the same block.
				try
				{
					string axldetails = getAXLForExt(C1);
					if (!string.IsNullOrEmpty(axldetails))
					{
						msg = msg + "\r\n\r\n" + "Information retrieved from the Cisco CallManager (End User Configuration)\r\n" + axldetails;
					}
					axldetails = getAXLForExt(C3);
					if (!string.IsNullOrEmpty(axldetails))
					{
						msg = msg + "\r\n\r\n" + "Information retrieved from the Cisco CallManager (End User Configuration)\r\n" + axldetails;
					}
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
        try
        {
            // Sending sits outside the emptiness check above and uses whatever MPF.Email911 now
            // holds. A value with commas is split, and each recipient gets its own try, so one
            // failed send does not stop the rest. Split does not trim, so spaces after commas stay
            // in the recipients.
            if (MPF.Email911.Contains(','))
            {
                foreach (var s in MPF.Email911.Split(','))
                {
                    try
                    {
                        MPF.SendSMTPMessage(s, 
                            MyRegKey.GetValue("SMTPFrom911").ToString(), 
                            MyRegKey.GetValue("EmergencyMessage").ToString(), 
                            msg, 
                            MyRegKey.GetValue("SMTPServer").ToString(), 
                            MyRegKey.GetValue("SMTPUser").ToString(), 
                            MPF.base64Decode(MyRegKey.GetValue("SMTPPassword").ToString()));
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // A single recipient is sent directly, with the SMTP password passed through
                // MPF.base64Decode; a failure is swallowed by the outer catch.
                MPF.SendSMTPMessage(MPF.Email911, 
                    MyRegKey.GetValue("SMTPFrom911").ToString(), 
                    MyRegKey.GetValue("EmergencyMessage").ToString(), 
                    msg, 
                    MyRegKey.GetValue("SMTPServer").ToString(), 
                    MyRegKey.GetValue("SMTPUser").ToString(), 
                    MPF.base64Decode(MyRegKey.GetValue("SMTPPassword").ToString()));
            }

        }
        catch { }
	}

	

	/// <summary>
	/// Checks a call against dialmatchvlan_table. For each rule whose dialmatch equals c1, c2 or c3
	/// and whose ipstart begins the phone's IP address, it sends the rule's alert by e-mail,
	/// instant message or phone message. The text inside square brackets in the line name is used
	/// to find the IP, and the text inside parentheses is used as the extension.
	/// </summary>
	private void NotifyDialMatch(TapiCall c, string c1, string c2, string c3)
	{
		
		string phoneip = "";
		string callerdetail = "";
		string usercalldetail = "";
        string devdesc = "";
		try
		{
            string cmuser = "";
            string cmpass = "";
            string cmserver = "";
            cmuser = MyRegKey.GetValue("CMUser").ToString();
            cmpass = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
            cmserver = MyRegKey.GetValue("CMServer").ToString();            
            // The AXL device description is fetched first with the CM registry credentials; on
            // failure devdesc stays empty and the method continues.
            AXLLibrary.AXLClass axl = new AXLLibrary.AXLClass(cmuser, cmpass, cmserver, MPF.CUCMVer, MPF.CUCMAXLAPI,MPF.LogAXL);
            devdesc = axl.GetDeviceDesc(c.Line.Name.ToString());
		}
		catch
		{
		}
		try
		{
		    // The bracketed part of the line name goes to MPF.getPhoneIPforSEP first, and only an
		    // empty result falls back to getIPAXL. Any exception leaves phoneip empty.
		    phoneip = MPF.getPhoneIPforSEP(GetStringInBetween("[", "]", c.Line.Name.ToString(), false, false)[0]);
		    if (string.IsNullOrEmpty(phoneip))
		    {
		        phoneip = getIPAXL(GetStringInBetween("[", "]", c.Line.Name.ToString(), false, false)[0]);
		    }
		}
		catch(Exception)
		{
		}
		MPF.report_info("Phone IP : " + phoneip);
		try
		{
			// Without an IP no rule can be tested, so the else branch only logs the line name and
			// the three numbers.
			if (!string.IsNullOrEmpty(phoneip))
			{
				SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
				SqlDataReader MyDataReader = null;
				try
				{
					conn.Open();
					SqlCommand myScalarQuery;
					myScalarQuery = new SqlCommand();
					myScalarQuery.Connection = conn;

                    // The three numbers are matched exactly against dialmatch. Nulls become empty
                    // strings so each parameter has a value, which means a rule with an empty
                    // dialmatch matches a null number.
                    myScalarQuery.CommandText = "select alerttype, ipstart, alertuser, message, dialmatch from dialmatchvlan_table where dialmatch=@c1 or dialmatch=@c2 or dialmatch=@c3";
                    myScalarQuery.Parameters.AddWithValue("@c1", c1 ?? "");
                    myScalarQuery.Parameters.AddWithValue("@c2", c2 ?? "");
                    myScalarQuery.Parameters.AddWithValue("@c3", c3 ?? "");
					MyDataReader = myScalarQuery.ExecuteReader();
					if (MyDataReader.HasRows)
					{
						while (MyDataReader.Read())
						{
							try
							{
								
								if (phoneip.StartsWith(MyDataReader.GetString(1).ToString()))
								{
									usercalldetail = this.usercalldetail(c);
									// The first parenthesised part of the line name is used as the
									// extension, and userdetail adds its lookup text.
									callerdetail = "Extension: " + GetStringInBetween("(", ")", c.Line.Name.ToString(), false, false)[0] + "\r\n" + userdetail(GetStringInBetween("(", ")", c.Line.Name.ToString(), false, false)[0]);
									// msg is the rule's message followed by the call details and
									// the caller details. It always contains the "Call Details "
									// header plus a date and time, which keeps it longer than 20
									// characters for the Substring in the PHONE branch.
									string msg = MyDataReader.GetString(3) + "\r\n" + usercalldetail + "\r\n" + callerdetail;
									// alerttype selects the channel and is compared exactly, so
									// "EMAIL", "IM" and "PHONE" must be upper case, and any other
									// value sends nothing. alertuser is the recipient, and the
									// rule's message is also the e-mail subject.
									if (MyDataReader.GetString(0).ToString() == "EMAIL")
									{
										MPF.report_info("Sending Dial Match Email");
										MPF.SendSMTPMessage(MyDataReader.GetString(2).ToString(), 
										MyRegKey.GetValue("SMTPFrom911").ToString(), 
										MyDataReader.GetString(3).ToString(), 
										msg, 
										MyRegKey.GetValue("SMTPServer").ToString(), 
										MyRegKey.GetValue("SMTPUser").ToString(), 
										MPF.base64Decode(MyRegKey.GetValue("SMTPPassword").ToString()));
									}

                                    try
                                    {
                                        // The device description is appended after the e-mail
                                        // branch, so only the IM and phone message texts carry it.
                                        msg = msg + "\r\n" + devdesc;
                                    }
                                    catch 
                                    { }

									if (MyDataReader.GetString(0).ToString() == "IM")
									{
                                        try
                                        {
                                            MPF.report_info("Sending Dial Match IM");
                                            try
                                            {

                                                // The IM goes through gTalk_SendMessage and,
                                                // separately, through SendSocketToLync; each has its
                                                // own try, so one failing does not block the other.
                                                MPF.gTalk_SendMessage(MyDataReader.GetString(2).ToString(), msg);
                                            }
                                            catch { }

                                            try
                                            {
                                                // The socket send is skipped while the LyncServer
                                                // registry value equals the literal host name
                                                // checked here. A missing value throws, and the
                                                // catch also skips the send.
                                                if (MyRegKey.GetValue("LyncServer").ToString() != "lync.yourdomain.com")
                                                {
                                                    MPF.report_info(MyDataReader.GetString(2).ToString());
                                                    MPF.report_info(msg);
                                                    SendSocketToLync("<BOC><BOCLYNC><TO>"+MyDataReader.GetString(2).ToString()+"</TO><MSG>"+msg+"</MSG>");
                                                }
                                            }
                                            catch { }

                                        }
                                        catch
                                        {
                                        }
									}
									if (MyDataReader.GetString(0).ToString() == "PHONE")
									{
										MPF.report_info("Sending Dial Match Phone Message");
										// The phone message goes to alertuser with MPF.GetName for
										// that user. Its text is the extension, " Dialed ", the
										// matched dialmatch value, a comma and the first 20
										// characters of msg. Example: extension 2001 matching rule
										// value 911 gives "2001 Dialed 911, " followed by those 20
										// characters.
										MPF.PMInsertMessage(MyDataReader.GetString(2).ToString(),
                                            MPF.GetName(MyDataReader.GetString(2).ToString()),
										"0", 
                                        "BOC",
										"", 
                                        "Dial Match", 
                                        GetStringInBetween("(", ")", c.Line.Name.ToString(), false, false)[0] + " Dialed " + MyDataReader.GetString(4).ToString() + ", " + msg.Substring(0, 20),
										"Dial Match",
										"",
										"",
                                        "",
                                        "BOCFORWARD");
									}
								}
							}
							catch (Exception ex)
							{
								// A failure on one rule is logged with the method name, line and
								// column of the innermost stack frame, and the loop moves on to
								// the next rule. Line and column read as 0 when no debug symbols
								// are available.
								System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(ex, true);
								MPF.report_error(string.Concat("NotifyDialMatch: An Error was trapped in BOC Tapi Service.\r\n" + 
                                    trace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(), 
									"Line: ", trace.GetFrame(0).GetFileLineNumber(), 
									"Column: ", trace.GetFrame(0).GetFileColumnNumber()));
							}
						}
					}
					else
					{
						MPF.report_info("No matching Dial Match Rules found");
					}
					conn.Close();
				}
				catch
				{
					conn.Close();
					conn.Dispose();
				}
			}
			else
			{
				// Logged as an error with the line name and the called, caller and connected
				// numbers.
				MPF.report_error("Could not locate IP address of phone " + c.Line.Name + ".  Called, Caller, Connected " + c1 + "," + c2 + "," + c3);
			}
		}
		catch (Exception ex)
		{
			System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(ex, true);
			MPF.report_error(string.Concat("NotifyDialMatch: An Error was trapped in BOC Tapi Service.\r\n" + 
                trace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(), 
				"Line: ", trace.GetFrame(0).GetFileLineNumber(), 
				"Column: ", trace.GetFrame(0).GetFileColumnNumber()));
		}
	}

	/// <summary>
	/// Formats the call's numbers, names, reason, origin and state, one per line, under a header
	/// with the current local time. If reading a property throws, the lines built so far are
	/// returned; the header is always present.
	/// </summary>
	private string usercalldetail(TapiCall c)
	{
		string webresult = "Call Details " + System.DateTime.Now.ToString() + "\r\n";
		try
		{
			webresult = webresult + "Callerid: " + c.CallerId + " " + c.CallerName + "\r\n";
			webresult = webresult + "Calledid: " + c.CalledId + " " + c.CalledName + "\r\n";
			webresult = webresult + "Connectedid: " + c.ConnectedId + " " + c.ConnectedName + "\r\n";
			webresult = webresult + "Call Reason: " + c.CallReason.ToString() + "\r\n";
			webresult = webresult + "Call Direction: " + c.CallOrigin.ToString() + "\r\n";
			webresult = webresult + "Call State: " + c.CallState.ToString() + "\r\n";
		}
		catch
		{
		}
		
		return webresult;
	}
	
	/// <summary>
	/// Returns the getADForExt details for an extension and falls back to AXL only when that result
	/// is empty. The "User Detail:" heading is returned even when both lookups come back empty or
	/// throw.
	/// </summary>
	private string userdetail(string ext)
	{
		
		string callingdetail = "";
		try
		{
			callingdetail = getADForExt(ext);
			if (string.IsNullOrEmpty(callingdetail))
			{
				callingdetail = getAXLForExt(ext);
			}
		}
		catch
		{
		}
		
		
		return "User Detail:\r\n" + callingdetail;
	}
	
	private string getIPAXL(string sep)
	{
		string result = "";
		try
		{
			string cmuser = "";
			string cmpass = "";
			string cmserver = "";
			string ccmadminuser = "";
			string ccmadminpass = "";
			cmuser = MyRegKey.GetValue("CMUser").ToString();
			cmpass = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
			cmserver = MyRegKey.GetValue("CMServer").ToString();
			ccmadminuser = MyRegKey.GetValue("CCMAdminUser").ToString();
			ccmadminpass = MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString());
			AXLLibrary.AXLClass axl = new AXLLibrary.AXLClass(cmuser, cmpass, cmserver, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
			result = axl.GetRisPortFromSEP(sep).Split(',')[1].ToString();
			// A value without a dot is not taken as an IPv4 address, so the lookup reports no
			// result.
			if (!result.Contains("."))
			{
				result = "";
			}
		}
		catch
		{
		}
		
		return result;
	}

        /// <summary>
        /// Always reports that no new version is available.
        /// </summary>
        private bool newveravail()
        {
            
            return false;
        }

        /// <summary>
        /// Like newveravail, always returns false.
        /// </summary>
        private bool newveravailthin()
        {
            
            return false;
        }

        private void DownloadDeployment()
        {
        }

        /// <summary>
        /// Refreshes the BOC3 installers when the DownloadDeployments registry value is "1". The
        /// published version is read from the update text, and each local installer whose version
        /// differs is downloaded again.
        /// </summary>
        private void DownloadDeployment3()
        {
            try
            {
                if (MyRegKey.GetValue("DownloadDeployments").ToString() == "1")
                {
                    string updateTxt = DR.Dlib.GetPageContent("http://www.updates.example/boc/boc3/update.txt");
                    string newver = MPF.GetStringInBetween("ProductVersion = ", "\r", updateTxt, false, false)[0];

                    // The versions are compared as strings, so any difference, including a lower
                    // published version, triggers a download; x64 and x86 are checked separately.
                    if (MPF.getfilever("BOC3Setup-x64.exe") != newver)
                    {

                        getDeploymentfile3(newver, "BOC3Setup-x64.exe");
                    }
                    
                    if (MPF.getfilever("BOC3Setup-x86.exe") != newver)
                    {

                        getDeploymentfile3(newver, "BOC3Setup-x86.exe");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as DownloadDeployment3 for the BEC3 installers, reading their own update text and
        /// using the same getDeploymentfile3 routine.
        /// </summary>
        private void DownloadDeployment4()
        {
            try
            {
                if (MyRegKey.GetValue("DownloadDeployments").ToString() == "1")
                {
                    string updateTxt = DR.Dlib.GetPageContent("http://www.updates.example/boc/bec3/update.txt");
                    string newver = MPF.GetStringInBetween("ProductVersion = ", "\r", updateTxt, false, false)[0];

                    if (MPF.getfilever("BEC3Setup-x64.exe") != newver)
                    {

                        getDeploymentfile3(newver, "BEC3Setup-x64.exe");
                    }

                    if (MPF.getfilever("BEC3Setup-x86.exe") != newver)
                    {

                        getDeploymentfile3(newver, "BEC3Setup-x86.exe");
                    }
                }
            }
            catch { }
        }


        private void DownloadDeploymentThin()
        {
        }

        /// <summary>
        /// Downloads an installer into the working directory and waits after each attempt. It tries
        /// a second source when the file is still missing, and stores the file with MPF.saveSQLBLOB
        /// when its assembly version matches ver.
        /// </summary>
        private void getDeploymentfile(string ver, string fname)
        {
            try
            {
                // The old copy is deleted first, so the existence checks below only see a file
                // from this download.
                if (System.IO.File.Exists(fname))
                {
                    System.IO.File.Delete(fname);
                }
                System.Net.WebClient client = new System.Net.WebClient();

                // With ProxyEnabled set to "1", the client goes through MPF's proxy server and
                // port. It uses the configured user, password and domain when a user is set, and
                // the process's default credentials otherwise.
                if (MPF.ProxyEnabled == "1")
                {
                    System.Net.IWebProxy proxy2 = client.Proxy;
                    System.Net.WebProxy proxy = new System.Net.WebProxy();
                    Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort);
                    proxy.Address = newUri;

                    if (!string.IsNullOrEmpty(MPF.ProxyUser))
                    {
                        proxy.Credentials = new System.Net.NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain);
                    }
                    else
                    {
                        proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    }

                    client.Proxy = proxy;
                }

                    // DownloadFile blocks until the file is written or throws. A throw jumps to
                    // the outer catch, so the second source is tried only when this call returns
                    // without leaving a file.
                    client.DownloadFile("https://updates.example/BOC/" + fname, fname);
                    // Adds a 60-second wait after the download before the file is checked.
                    System.Threading.Thread.Sleep(60000);
                    if (!System.IO.File.Exists(fname))
                    {                        
                            System.Net.WebClient client2 = new System.Net.WebClient();

                            if (MPF.ProxyEnabled == "1")
                            {
                                System.Net.IWebProxy proxy2 = client2.Proxy;
                                System.Net.WebProxy proxy = new System.Net.WebProxy();
                                Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort);
                                proxy.Address = newUri;

                                if (!string.IsNullOrEmpty(MPF.ProxyUser))
                                {
                                    proxy.Credentials = new System.Net.NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain);
                                }
                                else
                                {
                                    proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                                }

                                client2.Proxy = proxy;
                            }


                            client2.DownloadFile("https://dl.dropbox.com/u/0000000/BOC/" + fname, fname);
                            System.Threading.Thread.Sleep(60000);
                    }

                if (System.IO.File.Exists(fname))
                {
                    try
                    {
                        System.Version filever = System.Reflection.Assembly.LoadFile(fname).GetName().Version;

                        if (ver == filever.ToString())
                        {
                            MPF.saveSQLBLOB(fname, ver, fname);
                        }
                        else
                        {
                            // A mismatch is only logged; the downloaded file stays on disk and
                            // nothing is stored.
                            MPF.report_error("File version mismatch, this can be caused by proxy caching, please exclude BOC install files from proxy cache.\r\n" + "Ver:" + filever + "\r\n" + "Expected:" + ver);
                        }
                    }
                    catch
                    {
                        // If the file cannot be loaded as a managed assembly, LoadFile throws and
                        // the file is stored without any version check.
                        MPF.saveSQLBLOB(fname, ver, fname);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same flow as getDeploymentfile, but it downloads from the BOC3 folders of both sources
        /// and waits 90 seconds after each attempt instead of 60.
        /// </summary>
        private void getDeploymentfile3(string ver, string fname)
        {
            try
            {
                if (System.IO.File.Exists(fname))
                {
                    System.IO.File.Delete(fname);
                }
                System.Net.WebClient client = new System.Net.WebClient();

                if (MPF.ProxyEnabled == "1")
                {
                    System.Net.IWebProxy proxy2 = client.Proxy;
                    System.Net.WebProxy proxy = new System.Net.WebProxy();
                    Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort);
                    proxy.Address = newUri;

                    if (!string.IsNullOrEmpty(MPF.ProxyUser))
                    {
                        proxy.Credentials = new System.Net.NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain);
                    }
                    else
                    {
                        proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    }

                    client.Proxy = proxy;
                }

                client.DownloadFile("https://updates.example/BOC/BOC3/" + fname, fname);
                System.Threading.Thread.Sleep(90000);
                if (!System.IO.File.Exists(fname))
                {
                    System.Net.WebClient client2 = new System.Net.WebClient();

                    if (MPF.ProxyEnabled == "1")
                    {
                        System.Net.IWebProxy proxy2 = client2.Proxy;
                        System.Net.WebProxy proxy = new System.Net.WebProxy();
                        Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort);
                        proxy.Address = newUri;

                        if (!string.IsNullOrEmpty(MPF.ProxyUser))
                        {
                            proxy.Credentials = new System.Net.NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain);
                        }
                        else
                        {
                            proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        }

                        client2.Proxy = proxy;
                    }


                    client2.DownloadFile("https://dl.dropbox.com/u/0000000/BOC/BOC3/" + fname, fname);
                    System.Threading.Thread.Sleep(90000);
                }

                if (System.IO.File.Exists(fname))
                {
                    try
                    {
                        // As in getDeploymentfile, a match stores the file, a mismatch is only
                        // logged, and a file that cannot be loaded is stored unchecked.
                        System.Version filever = System.Reflection.Assembly.LoadFile(fname).GetName().Version;

                        if (ver == filever.ToString())
                        {
                            MPF.saveSQLBLOB(fname, ver, fname);
                        }
                        else
                        {
                            MPF.report_error("File version mismatch, this can be caused by proxy caching, please exclude BOC install files from proxy cache.\r\n" + "Ver:" + filever + "\r\n" + "Expected:" + ver);
                        }
                    }
                    catch
                    {
                        MPF.saveSQLBLOB(fname, ver, fname);
                    }
                }
            }
            catch { }
        }


    }
}
