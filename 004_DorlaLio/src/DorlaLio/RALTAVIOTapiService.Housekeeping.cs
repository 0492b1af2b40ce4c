/*
 * Housekeeping work for a Windows service that links TAPI telephony lines to a SQL Server
 * database, an LDAP directory and a remote reporting site. The timer-style methods reconcile the
 * database with what TAPI reports now. They add or delete device rows, record voicemail lamp
 * state, and delete call, park and forward rows whose channels or expiry are gone.
 * GetActiveChannels fills the shared chanx and activechannels fields that IsInChanArray later
 * scans, so it must run first. OutputVersion sends version, device and phone counts over HTTP,
 * directly or through the configured proxy, and copies settings and revoked features into
 * settings_table and the registry. Most steps swallow their own exceptions, so one failed step
 * does not stop the next.
 */
using DorlaLio;
using DR;
using JulMar.Atapi;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using agsXMPP.Xml.Dom;
using agsXMPP;
using agsXMPP.protocol.client;
using System.Reflection;
using System.Runtime.CompilerServices;
using AXLLibrary;

namespace DorlaLio
{
	public partial class RALTAVIOTapiService : ServiceBase
	{
		/// <summary>
		/// Builds the directory binding from registry values, with the stored password decoded by
		/// MPF.base64Decode. Lines before the first try are unguarded, so a missing ADDomainName,
		/// ADUser, ADPassword, ADFQDN or ADLDAPTail value makes GetValue return null and ToString
		/// throw to the caller.
		/// </summary>
		private DirectoryEntry createDirectoryEntry()
		{
			DirectoryEntry directoryEntry = new DirectoryEntry(this.MyRegKey.GetValue("ADDomainName").ToString(), this.MyRegKey.GetValue("ADUser").ToString(), MPF.base64Decode(this.MyRegKey.GetValue("ADPassword").ToString()));
			directoryEntry.Path = "LDAP://" + this.MyRegKey.GetValue("ADFQDN").ToString() + "/" + this.MyRegKey.GetValue("ADLDAPTail").ToString();
			directoryEntry.AuthenticationType = AuthenticationTypes.Secure;
			// When LDAPUseLDS is "1", the entry is replaced by one on the same path with
			// credentials set separately and no authentication flags. A missing LDAPUseLDS value
			// throws inside the try and keeps the Secure entry built above.
			try
			{
				if (this.MyRegKey.GetValue("LDAPUseLDS").ToString() == "1")
				{
					directoryEntry = new DirectoryEntry("LDAP://" + this.MyRegKey.GetValue("ADFQDN").ToString() + "/" + this.MyRegKey.GetValue("ADLDAPTail").ToString());
					directoryEntry.Username = this.MyRegKey.GetValue("ADUser").ToString();
					directoryEntry.Password = MPF.base64Decode(this.MyRegKey.GetValue("ADPassword").ToString());
					directoryEntry.AuthenticationType = AuthenticationTypes.None;
				}
			}
			catch
			{
			}
			// Runs after the LDS choice and overwrites its AuthenticationType instead of combining
			// with it, so LDAPSsl "1" gives Encryption alone in both modes.
			try
			{
				if (this.MyRegKey.GetValue("LDAPSsl").ToString() == "1")
				{
					directoryEntry.AuthenticationType = AuthenticationTypes.Encryption;
				}
			}
			catch
			{
			}
			return directoryEntry;
		}

		/// <summary>
		/// Calls makecall once for each device still named 'No Name', passing its number as both
		/// string arguments. The one-second sleep spaces these calls out, so 30 such devices take
		/// about 30 seconds.
		/// </summary>
		private void oldCIDRoutine()
		{
			SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
			try
			{
				SqlCommand sqlCommand = new SqlCommand();
				SqlDataReader sqlDataReader = null;
				sqlCommand.Connection = sqlConnection;
				sqlCommand.CommandText = "select number from devices_table where name='No Name'";
				sqlConnection.Open();
				sqlDataReader = sqlCommand.ExecuteReader();
				while (sqlDataReader.Read())
				{
					this.makecall(null, sqlDataReader.GetString(0).ToString(), sqlDataReader.GetString(0).ToString());
					Thread.Sleep(1000);
				}
				sqlConnection.Close();
			}
			catch (Exception ex)
			{
				sqlConnection.Close();
				sqlConnection.Dispose();
				StackTrace stackTrace = new StackTrace(ex, true);
				// The report names the method of the first stack frame and that frame's file line
				// and column, which are only present when debug symbols are available.
				MPF.report_error(string.Concat(new object[]
				{
					"An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
					"Line: ",
					stackTrace.GetFrame(0).GetFileLineNumber(),
					"Column: ",
					stackTrace.GetFrame(0).GetFileColumnNumber()
				}));
			}
		}

		/// <summary>
		/// Invokes the WMI method named by status on the local TapiSrv Win32_Service instance. Any
		/// failure, including an unknown method name, is ignored, and the method's return code is
		/// not read.
		/// </summary>
		private void servicemgmt(string status)
		{
			try
			{
				ManagementPath path = new ManagementPath
				{
					Server = Environment.MachineName,
					NamespacePath = "root\\CIMV2",
					RelativePath = "Win32_service.Name='TapiSrv'"
				};
				ManagementObject managementObject = new ManagementObject(path);
				managementObject.InvokeMethod(status, null, null);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Same WMI call as servicemgmt, but aimed at the service named 'bocnode.exe'.
		/// </summary>
		private void servicemgmtNode(string status)
		{
			try
			{
				ManagementPath path = new ManagementPath
				{
					Server = Environment.MachineName,
					NamespacePath = "root\\CIMV2",
					RelativePath = "Win32_service.Name='bocnode.exe'"
				};
				ManagementObject managementObject = new ManagementObject(path);
				managementObject.InvokeMethod(status, null, null);
			}
			catch
			{
			}
		}

		private void buildFirstLines()
		{
			string text = "";
			string text2 = "Associating with Main Line\r\n\r\n";
			this.AllLines.Clear();
			new RALTAVIOTapiService.MainLines();
			foreach (TapiLine tapiLine in this.tapiManager.Lines)
			{
				int id = tapiLine.Id;
				text = id.ToString();
				foreach (TapiAddress tapiAddress in tapiLine.Addresses)
				{
					this.AllLines.Add(new RALTAVIOTapiService.MainLines(tapiAddress.Address, text));
					text2 = text2 + tapiAddress.Address + "," + text + "\r\n";
				}
			}
			MPF.report_info(text2);
		}

		/// <summary>
		/// Reporting routine made of independent try blocks: version and usage reports, then a
		/// call-manager settings refresh, then shared-line detection, then feature revocation. An
		/// exception in the first block skips the rest of that block only.
		/// </summary>
		private void OutputVersion()
		{
			try
			{
				System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
				// Waits a random 15 to just under 75 seconds before the first request; the upper
				// bound of Random.Next is exclusive.
				Thread.Sleep(this.RandomNumber(15000, 75000));
				// Any ProxyEnabled value other than "0", including an empty one, sends the
				// requests through SendURLVersionwithProxy.
				if (MPF.ProxyEnabled == "0")
				{
					this.SendURLVersion(string.Concat(new string[]
					{
						"https://reseller.vendor.example/bocreseller/DetectVersion.aspx?key=API_KEY_PLACEHOLDER&platform=connector&pk=",
						this.MyRegKey.GetValue("ProductKey").ToString(),
						"&cname=",
						Environment.MachineName.ToString(),
						"&ver=",
						version.ToString()
					}));
					this.SendURLVersion(string.Concat(new string[]
					{
						"https://reseller.vendor.example/bocreseller/DetectVersion2.aspx?key=API_KEY_PLACEHOLDER&platform=connector&pk=",
						this.MyRegKey.GetValue("ProductKey").ToString(),
						"&cname=",
						Environment.MachineName.ToString(),
						"&num=",
						this.deviceCount().ToString()
					}));
					// SendClients only does work during the 03:00 hour, so most calls here return
					// at once.
					this.SendClients(false);
				}
				else
				{
					this.SendURLVersionwithProxy(string.Concat(new string[]
					{
						"https://reseller.vendor.example/bocreseller/DetectVersion.aspx?key=API_KEY_PLACEHOLDER&platform=connector&pk=",
						this.MyRegKey.GetValue("ProductKey").ToString(),
						"&cname=",
						Environment.MachineName.ToString(),
						"&ver=",
						version.ToString()
					}));
					this.SendURLVersionwithProxy(string.Concat(new string[]
					{
						"https://reseller.vendor.example/bocreseller/DetectVersion2.aspx?key=API_KEY_PLACEHOLDER&platform=connector&pk=",
						this.MyRegKey.GetValue("ProductKey").ToString(),
						"&cname=",
						Environment.MachineName.ToString(),
						"&num=",
						this.deviceCount().ToString()
					}));
					this.SendClients(true);
				}
				try
				{
					// The call-manager block is skipped when CMServer is the loopback address. A
					// missing CMServer value throws and is caught, which also skips it.
					if (this.MyRegKey.GetValue("CMServer").ToString() != "127.0.0.1")
					{
						AXLClass aXLClass = new AXLClass(this.MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(this.MyRegKey.GetValue("CMPassword").ToString()), this.MyRegKey.GetValue("CMServer").ToString(), MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
						string cMVer = aXLClass.GetCMVer().Trim();
						string cMTSPVer = aXLClass.GetCMTSPVer().Trim();
						try
						{
							// Old rows are deleted before the inserts so each name keeps a single
							// row. Only GABCustom1 to GABCustom10 are deleted, so an eleventh or
							// later custom entry inserted below stays behind and is inserted again
							// on the next run.
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='CMVer'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='CMTsp'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom1'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom2'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom3'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom4'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom5'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom6'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom7'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom8'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom9'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='GABCustom10'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='PK'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='Company'");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('PK','" + this.MyRegKey.GetValue("ProductKey").ToString().Replace("'", "''") + "')");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('Company','" + this.MyRegKey.GetValue("CompanyName").ToString().Replace("'", "''") + "')");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('CMVer','" + cMVer.Replace("'", "''") + "')");
							MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('CMTsp','" + cMTSPVer.Replace("'", "''") + "')");
							// Custom entries are numbered from 1 in the order they appear in the
							// comma list. For example, "Dept,Site" inserts GABCustom1=Dept and
							// GABCustom2=Site. An empty string still yields one empty GABCustom1
							// row.
							string[] array = MPF.GABCustoms.Split(new char[]
							{
								','
							});
							int num = 1;
							foreach (string text in array)
							{
								MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", string.Concat(new string[]
								{
									"insert into settings_table(name,value) values ('GABCustom",
									num.ToString(),
									"','",
									text.Replace("'", "''"),
									"')"
								}));
								num++;
							}
						}
						catch
						{
						}
						// The reported phone count is the larger of the TAPI phone count and the
						// AD_table row count. For example, 40 phones and 55 AD rows report "55".
						// If the AD count cannot be read or parsed, the phone count is kept, and
						// if enumeration fails, "0" is sent.
						string containedPhones = "0";
						try
						{
							int phoneCount = 0;
							foreach (TapiPhone tapiPhone in this.tapiManager.Phones)
							{
								phoneCount++;
							}
							containedPhones = phoneCount.ToString();
							try
							{
								string adRowCount = MPF.getRowCount("AD_table");
								int num3 = Convert.ToInt32(adRowCount);
								int num4 = Convert.ToInt32(containedPhones);
								if (num3 > num4)
								{
									containedPhones = adRowCount;
								}
							}
							catch
							{
							}
						}
						catch
						{
						}
						if (MPF.ProxyEnabled == "0")
						{
							this.SendURLVersion("https://reseller.vendor.example/bocreseller/DetectVersion3.aspx?key=API_KEY_PLACEHOLDER&platform=connector&pk=" + this.MyRegKey.GetValue("ProductKey").ToString() + "&cm=" + cMVer + "&tsp=" + cMTSPVer + "&ph=" + containedPhones);
						}
						else
						{
							this.SendURLVersionwithProxy("https://reseller.vendor.example/bocreseller/DetectVersion3.aspx?key=API_KEY_PLACEHOLDER&platform=connector&pk=" + this.MyRegKey.GetValue("ProductKey").ToString() + "&cm=" + cMVer + "&tsp=" + cMTSPVer + "&ph=" + containedPhones);
						}
					}
				}
				catch
				{
				}
			}
			catch
			{
			}
			// Runs even when the reporting above failed, because it sits outside that try.
			try
			{
				MPF.report_info("Detecting shared lines.");
				this.autoaddsharedlines();
			}
			catch
			{
			}
			// The previous 'Revoked' row is deleted before the remote page is fetched, so if the
			// fetch fails, no 'Revoked' row remains until the next successful run.
			try
			{
				MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='Revoked'");
				string pageContent = Dlib.GetPageContent("https://reseller.vendor.example/bocreseller/FeatureRevoke.aspx?pk=" + this.MyRegKey.GetValue("ProductKey").ToString());
				MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('Revoked','" + pageContent.Replace("'", "''") + "')");
				// Each keyword is matched case-insensitively anywhere in the page text, so one
				// response can revoke several features. Each match overwrites the matching
				// registry flag with a base64-encoded "Not Entered" or "FALSE".
				if (pageContent.ToUpper().Contains("EXCHANGE"))
				{
					this.MyRegKey.SetValue("ExchActData", MPF.base64Encode("Not Entered"));
				}
				if (pageContent.ToUpper().Contains("PAGING"))
				{
					this.MyRegKey.SetValue("DIPaging", MPF.base64Encode("Not Entered"));
				}
				if (pageContent.ToUpper().Contains("MEDICAL"))
				{
					this.MyRegKey.SetValue("DIMedical", MPF.base64Encode("Not Entered"));
				}
				if (pageContent.ToUpper().Contains("CLUSTER"))
				{
					this.MyRegKey.SetValue("DIMC", MPF.base64Encode("Not Entered"));
				}
				// Revoking CRM also deletes the two Dynamics CRM categories from globalab_table.
				if (pageContent.ToUpper().Contains("CRM"))
				{
					this.MyRegKey.SetValue("DICRM", MPF.base64Encode("FALSE"));
					MPF.RunSQLScript("delete from globalab_table where category='Dynamics CRM Contacts'", true);
					MPF.RunSQLScript("delete from globalab_table where category='Dynamics CRM Accounts'", true);
				}
				if (pageContent.ToUpper().Contains("LICC"))
				{
					this.MyRegKey.SetValue("DILICC", MPF.base64Encode("FALSE"));
				}
				// Also clears the in-memory screen-pop flag, so the change applies without waiting
				// for the registry to be read again.
				if (pageContent.ToUpper().Contains("POPSCREEN"))
				{
					this.MyRegKey.SetValue("DIPopScreen", MPF.base64Encode("FALSE"));
					MPF.hasScreenPop = false;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs only when the local clock hour is 3. It forwards each distinct (platform, pk,
		/// cname, ver) row from runningclients_table as one report, then empties the table in the
		/// finally block. The table is cleared even when a query or a send fails, so rows are
		/// reported at most once.
		/// </summary>
		private void SendClients(bool proxy)
		{
			if (DateTime.Now.Hour == 3)
			{
				SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
				try
				{
					sqlConnection.Open();
					SqlCommand sqlCommand = new SqlCommand();
					sqlCommand.Connection = sqlConnection;
					sqlCommand.CommandText = "select platform,pk,cname,ver from runningclients_table group by cname,platform,pk,ver";
					SqlDataReader sqlDataReader = null;
					sqlDataReader = sqlCommand.ExecuteReader();
					// Each row is sent in its own try, so one failed request does not stop the
					// remaining rows.
					if (sqlDataReader.HasRows)
					{
						while (sqlDataReader.Read())
						{
							try
							{
								if (proxy)
								{
									this.SendURLVersionwithProxy("http://vendor.example/boc8675/DetectVersion.aspx?key=API_KEY_PLACEHOLDER&platform=" + sqlDataReader.GetString(0).ToString() + "&pk=" + sqlDataReader.GetString(1).ToString() + "&cname=" + sqlDataReader.GetString(2).ToString() + "&ver=" + sqlDataReader.GetString(3).ToString());
								}
								else
								{
									this.SendURLVersion("http://vendor.example/boc8675/DetectVersion.aspx?key=API_KEY_PLACEHOLDER&platform=" + sqlDataReader.GetString(0).ToString() + "&pk=" + sqlDataReader.GetString(1).ToString() + "&cname=" + sqlDataReader.GetString(2).ToString() + "&ver=" + sqlDataReader.GetString(3).ToString());
								}
							}
							catch
							{
							}
						}
					}
					sqlConnection.Close();
				}
				catch
				{
					sqlConnection.Close();
				}
				finally
				{
					sqlConnection.Dispose();
					MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from runningclients_table");
				}
			}
		}

		/// <summary>
		/// Returns the number of PHONE rows in devices_table. Any connection or query failure
		/// returns 0, which is what the usage report then sends.
		/// </summary>
		private int deviceCount()
		{
			int result = 0;
			SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
			try
			{
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.Connection = sqlConnection;
				sqlConnection.Open();
				sqlCommand.CommandText = "select count(*) from devices_table where devicetype='PHONE'";
				SqlDataReader sqlDataReader = null;
				sqlDataReader = sqlCommand.ExecuteReader();
				while (sqlDataReader.Read())
				{
					result = sqlDataReader.GetInt32(0);
				}
			}
			catch
			{
			}
			sqlConnection.Dispose();
			return result;
		}

		/// <summary>
		/// A new Random is created on every call. The result is in [min, max), so min must be less
		/// than or equal to max or Next throws.
		/// </summary>
		private int RandomNumber(int min, int max)
		{
			Random random = new Random();
			return random.Next(min, max);
		}

		/// <summary>
		/// Sends a GET request and reads the whole body only to complete the request. The response
		/// text is discarded and every error is ignored, so callers get no success signal.
		/// </summary>
		private void SendURLVersion(string url)
		{
			try
			{
				StreamReader streamReader = new StreamReader(WebRequest.Create(url).GetResponse().GetResponseStream());
				streamReader.ReadToEnd();
				streamReader.Close();
			}
			catch
			{
			}
		}

		private void SendURLVersionwithProxy(string url)
		{
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				string uriString = "http://" + MPF.ProxyServer + ":" + MPF.ProxyPort;
				IWebProxy proxy = httpWebRequest.Proxy;
				WebProxy webProxy = new WebProxy();
				httpWebRequest.AllowAutoRedirect = true;
				Uri address = new Uri(uriString);
				webProxy.Address = address;
				if (!string.IsNullOrEmpty(MPF.ProxyUser))
				{
					webProxy.Credentials = new NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain);
				}
				else
				{
					webProxy.Credentials = CredentialCache.DefaultCredentials;
				}
				httpWebRequest.Proxy = webProxy;
				StreamReader streamReader = new StreamReader(((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream());
				streamReader.ReadToEnd();
				streamReader.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// For each line whose name contains DeviceFilter, except park devices, copies the TAPI
		/// message-waiting lamp into the VM row for the line's first address as "1" or "0". A
		/// missing row is created before it is updated. An empty DeviceFilter matches every line,
		/// and a line with no addresses throws on Addresses[0], which skips only that line.
		/// </summary>
		private void vmTimerGo()
		{
			foreach (TapiLine line in this.tapiManager.Lines)
			{
				try
				{
					if (line.Name.Contains(this.MyRegKey.GetValue("DeviceFilter").ToString()) && !line.Name.Contains("ParkDevice"))
					{
						if (line.Status.MessageWaitingLampState)
						{
							if (MPF.VMExtExists(line.Addresses[0].Address))
							{
								MPF.UpdateVMExt(line.Addresses[0].Address, "1");
							}
							else
							{
								MPF.CreateVMExt(line.Addresses[0].Address);
								MPF.UpdateVMExt(line.Addresses[0].Address, "1");
							}
						}
						else if (MPF.VMExtExists(line.Addresses[0].Address))
						{
							MPF.UpdateVMExt(line.Addresses[0].Address, "0");
						}
						else
						{
							MPF.CreateVMExt(line.Addresses[0].Address);
							MPF.UpdateVMExt(line.Addresses[0].Address, "0");
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Periodic device reconciliation. It deletes expired forwards and restarts TAPI when no
		/// devices are counted. It then updates or adds a devices_table row for every filtered TAPI
		/// address and deletes rows whose numbers TAPI no longer reports.
		/// </summary>
		private void devTimerGo()
		{
			MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from forwards_table where expires < getdate()");
			// Shutdown then Initialize rebuilds the TAPI session, and regallphone2 runs afterward
			// because the rebuilt session is new.
			if (this.TapiDevices < 1)
			{
				MPF.report_info("No TAPI devices found, reinitializing...");
				this.tapiManager.Shutdown();
				this.tapiManager.Initialize();
				this.regallphone2();
			}
			// Debug mode is read from the registry on every tick, so changing it takes effect
			// without a restart. A missing Debug value throws out of this method.
			if (this.MyRegKey.GetValue("Debug").ToString() == "1")
			{
				MPF.RALTAVIODebugMode = true;
			}
			else
			{
				MPF.RALTAVIODebugMode = false;
			}
			if (MPF.RALTAVIODebugMode)
			{
				MPF.report_info("Device Timer Has Triggered");
			}
			// The sync runs only while CurrentCalls returns less than 10000; otherwise the tick
			// does nothing more.
			if (MPF.CurrentCalls() < 10000)
			{
				if (MPF.RALTAVIODebugMode)
				{
					MPF.report_info("Device Timer Has Met Calls Requirement to Run");
				}
				MPF.ClearOldParkFor("", MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, MPF.PServerType);
				foreach (TapiLine line in this.tapiManager.Lines)
				{
					if (line.Name.Contains(this.MyRegKey.GetValue("DeviceFilter").ToString()))
					{
						foreach (TapiAddress address in line.Addresses)
						{
							try
							{
								string type = "PHONE";
								// Park devices are stored as PARK and get their caller-ID set to
								// "Park". Other addresses get a forwards_table row whose expiry is
								// the current time, so the delete at the start of a later tick
								// removes it.
								if (line.Name.Contains("ParkDevice"))
								{
									type = "PARK";
									MPF.SetCIDLocal(address.Address, "Park");
								}
								else
								{
									MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into forwards_table(forwardfrom,forwardto,expires) values ('" + address.Address.Replace("'", "''") + "','',getdate())");
								}
								if (MPF.DeviceExists(address.Address))
								{
									MPF.DeviceUpdate(address.Address);
								}
								else
								{
									// A failure reading the address or line name leaves an empty
									// string, so the device is still added rather than skipped.
									string num = "";
									string text = "";
									try
									{
										num = address.Address.ToString();
									}
									catch
									{
									}
									try
									{
										text = line.Name.ToString();
									}
									catch
									{
									}
									MPF.DeviceAdd(type, num, text, "No Location");
								}
							}
							catch
							{
							}
						}
					}
				}
				// Second pass: every stored number not found by IsDeviceThere is deleted. This
				// pass has no try, so a database failure here propagates to the caller.
				SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.Connection = sqlConnection;
				sqlConnection.Open();
				sqlCommand.CommandText = "select number from devices_table order by number";
				SqlDataReader sqlDataReader = null;
				sqlDataReader = sqlCommand.ExecuteReader();
				while (sqlDataReader.Read())
				{
					if (!this.IsDeviceThere(sqlDataReader.GetString(0)))
					{
						MPF.DeviceDelete(sqlDataReader.GetString(0));
					}
				}
				sqlConnection.Close();
			}
		}

		/// <summary>
		/// Returns the status_table row count as a string: "0" when no row is read, and "ERROR"
		/// after logging when the connection or query fails. PServerType is not used.
		/// </summary>
		private string checkserver(string PServerType, string PServerIP, string PServerUser, string PServerPassword)
		{
			string result;
			try
			{
				string text = "0";
				SqlConnection sqlConnection = new SqlConnection(string.Concat(new string[]
				{
					"DATABASE=",
					"RALTAVIO",
					";SERVER=",
					PServerIP,
					";user id=",
					PServerUser,
					";password=",
					PServerPassword
				}));
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.Connection = sqlConnection;
				sqlConnection.Open();
				sqlCommand.CommandText = "select count(*) from status_table";
				SqlDataReader sqlDataReader = null;
				sqlDataReader = sqlCommand.ExecuteReader();
				if (sqlDataReader.Read())
				{
					text = sqlDataReader.GetInt32(0).ToString();
				}
				sqlConnection.Close();
				result = text;
			}
			catch (Exception ex)
			{
				StackTrace stackTrace = new StackTrace(ex, true);
				MPF.report_error(string.Concat(new object[]
				{
					"checkServer:An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
					"Line: ",
					stackTrace.GetFrame(0).GetFileLineNumber(),
					"Column: ",
					stackTrace.GetFrame(0).GetFileColumnNumber()
				}));
				result = "ERROR";
			}
			return result;
		}

		/// <summary>
		/// Removes the channel from MPF.ConsultCalls before touching the database, so the in-memory
		/// entry is gone even when the delete fails. The parameterized query maps a null channel to
		/// DBNull.
		/// </summary>
		private void deletePendingTransferChannel(string chan)
		{
			SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
			try
			{
				MPF.ConsultCalls.Remove(chan);
				sqlConnection.Open();
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.Connection = sqlConnection;
				sqlCommand.CommandText = "delete from pendingtransfer_table where channel=@channel";
				sqlCommand.Parameters.AddWithValue("@channel", (object)chan ?? DBNull.Value);
				sqlCommand.ExecuteNonQuery();
				sqlConnection.Close();
				sqlConnection.Dispose();
			}
			catch (Exception ex)
			{
				sqlConnection.Close();
				sqlConnection.Dispose();
				StackTrace stackTrace = new StackTrace(ex, true);
				MPF.report_error(string.Concat(new object[]
				{
					"deletePendingTransfer: An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
					"Line: ",
					stackTrace.GetFrame(0).GetFileLineNumber(),
					"Column: ",
					stackTrace.GetFrame(0).GetFileColumnNumber()
				}));
			}
		}

		/// <summary>
		/// A channel counts as gone when no current call on any TAPI line has an Id whose string
		/// form equals it. With no lines or no calls, the result is true. A call whose Id cannot be
		/// read is skipped rather than matched.
		/// </summary>
		private bool IsChannelGone(string chan)
		{
			foreach (TapiLine tapiLine in this.tapiManager.Lines)
			{
				foreach (TapiCall tapiCall in tapiLine.GetCalls())
				{
					try
					{
						if (tapiCall.Id.ToString() == chan)
						{
							return false;
						}
					}
					catch
					{
					}
				}
			}
			return true;
		}

		/// <summary>
		/// True only when the number exactly equals an address on a line whose name contains
		/// DeviceFilter. Park-device lines are included if they pass the filter.
		/// </summary>
		private bool IsDeviceThere(string number)
		{
			foreach (TapiLine tapiLine in this.tapiManager.Lines)
			{
				if (tapiLine.Name.Contains(this.MyRegKey.GetValue("DeviceFilter").ToString()))
				{
					foreach (TapiAddress tapiAddress in tapiLine.Addresses)
					{
						if (tapiAddress.Address == number)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Fetches the page directly or through the proxy, following the same ProxyEnabled "0" rule
		/// as the reporting code, and returns MPF.ParsePage's result. It returns "Error" when the
		/// fetch or the parse throws.
		/// </summary>
		public string GetUnlockStatus(string wpage)
		{
			string result;
			try
			{
				string uri = wpage;
				string pageContent;
				if (MPF.ProxyEnabled == "0")
				{
					pageContent = Dlib.GetPageContent(uri);
				}
				else
				{
					pageContent = MPF.GetPageContentwithProxy(uri);
				}
				result = MPF.ParsePage(pageContent);
			}
			catch
			{
				result = "Error";
			}
			return result;
		}

		/// <summary>
		/// Deletes the call and park rows for each calls_table channel that IsChannelGone reports
		/// absent from TAPI. Deletion happens while the reader is still open on its own connection.
		/// </summary>
		private void CleanDeadCalls()
		{
			SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
			try
			{
				string text = "";
				SqlCommand sqlCommand = new SqlCommand();
				SqlDataReader sqlDataReader = null;
				sqlCommand.Connection = sqlConnection;
				sqlCommand.CommandText = "select channel from calls_table";
				sqlConnection.Open();
				sqlDataReader = sqlCommand.ExecuteReader();
				while (sqlDataReader.Read())
				{
					text = sqlDataReader.GetString(0);
					if (this.IsChannelGone(text))
					{
						if (MPF.RALTAVIODebugMode)
						{
							MPF.report_info("CleanDeadCalls Running on channel: " + text);
						}
						MPF.DeleteCallandParkForChannel(text);
					}
				}
				sqlConnection.Close();
			}
			catch (Exception ex)
			{
				sqlConnection.Close();
				sqlConnection.Dispose();
				StackTrace stackTrace = new StackTrace(ex, true);
				MPF.report_error(string.Concat(new object[]
				{
					"CleanDeadCalls:An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
					"Line: ",
					stackTrace.GetFrame(0).GetFileLineNumber(),
					"Column: ",
					stackTrace.GetFrame(0).GetFileColumnNumber()
				}));
			}
			finally
			{
				sqlConnection.Dispose();
			}
		}

		/// <summary>
		/// Same sweep as CleanDeadCalls, applied to parked_table and deleting only the park rows.
		/// </summary>
		private void CleanDeadPark()
		{
			SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
			try
			{
				string text = "";
				SqlCommand sqlCommand = new SqlCommand();
				SqlDataReader sqlDataReader = null;
				sqlCommand.Connection = sqlConnection;
				sqlCommand.CommandText = "select channel from parked_table";
				sqlConnection.Open();
				sqlDataReader = sqlCommand.ExecuteReader();
				while (sqlDataReader.Read())
				{
					text = sqlDataReader.GetString(0);
					if (this.IsChannelGone(text))
					{
						if (MPF.RALTAVIODebugMode)
						{
							MPF.report_info("CleanDeadPark Running on channel: " + text);
						}
						MPF.DeleteParkForChannel(text);
					}
				}
				sqlConnection.Close();
			}
			catch (Exception ex)
			{
				sqlConnection.Close();
				sqlConnection.Dispose();
				StackTrace stackTrace = new StackTrace(ex, true);
				MPF.report_error(string.Concat(new object[]
				{
					"CleanDeadPark:An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
					"Line: ",
					stackTrace.GetFrame(0).GetFileLineNumber(),
					"Column: ",
					stackTrace.GetFrame(0).GetFileColumnNumber()
				}));
			}
			finally
			{
				sqlConnection.Dispose();
			}
		}

		/// <summary>
		/// Fills the shared chanx and activechannels fields used by IsInChanArray. Stale ringing
		/// calls are deleted first, so they are neither counted nor listed.
		/// </summary>
		private void GetActiveChannels()
		{
			SqlConnection sqlConnection = new SqlConnection("DATABASE=" + "RALTAVIO" + ";MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
			try
			{
				sqlConnection.Open();
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.Connection = sqlConnection;
				// A row in Ringing state with seconds above 20 is treated as abandoned and
				// removed.
				sqlCommand.CommandText = "delete from calls_table where state='Ringing' and seconds > 20";
				sqlCommand.ExecuteNonQuery();
				// chanx is the combined row count of both tables, for example 3 calls and 2 parked
				// give 5. The array gets 10 spare slots, for 15 in total.
				sqlCommand.CommandText = "select (select count(*) from calls_table) + (select count(*) from parked_table)";
				this.chanx = Convert.ToInt32(sqlCommand.ExecuteScalar());
				sqlConnection.Close();
				this.activechannels = new string[this.chanx + 10];
				sqlConnection.Open();
				// UNION drops duplicate channels, so a channel present in both tables is read once
				// though counted twice. Slots past the rows read then stay null.
				sqlCommand.CommandText = "select channel from calls_table union select channel from parked_table";
				SqlDataReader sqlDataReader = null;
				sqlDataReader = sqlCommand.ExecuteReader();
				if (sqlDataReader.HasRows)
				{
					int num = 0;
					while (sqlDataReader.Read())
					{
						this.activechannels[num] = sqlDataReader.GetString(0).ToString();
						num++;
					}
				}
				sqlConnection.Close();
			}
			catch (Exception ex)
			{
				sqlConnection.Close();
				sqlConnection.Dispose();
				StackTrace stackTrace = new StackTrace(ex, true);
				MPF.report_error(string.Concat(new object[]
				{
					"GetActiveChannels:An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
					"Line: ",
					stackTrace.GetFrame(0).GetFileLineNumber(),
					"Column: ",
					stackTrace.GetFrame(0).GetFileColumnNumber()
				}));
			}
			finally
			{
				sqlConnection.Dispose();
			}
		}

		/// <summary>
		/// Linear scan of the first chanx entries of activechannels, so GetActiveChannels must have
		/// filled them. A chanx of 0 returns false at once. Reaching a null slot throws, and the
		/// catch logs it and returns the result found so far, which is false.
		/// </summary>
		private bool IsInChanArray(string channel)
		{
			bool result = false;
			bool result2;
			if (this.chanx == 0)
			{
				result2 = false;
			}
			else
			{
				try
				{
					for (int i = 0; i < this.chanx; i++)
					{
						if (this.activechannels[i].ToString() == channel)
						{
							result = true;
							break;
						}
					}
					result2 = result;
				}
				catch (Exception ex)
				{
					StackTrace stackTrace = new StackTrace(ex, true);
					MPF.report_error(string.Concat(new object[]
					{
						"IsInChanArray:An Error was trapped in BOC Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString(),
						"Line: ",
						stackTrace.GetFrame(0).GetFileLineNumber(),
						"Column: ",
						stackTrace.GetFrame(0).GetFileColumnNumber()
					}));
					result2 = result;
				}
			}
			return result2;
		}

		/// <summary>
		/// Returns a two-element array: [0] is the text between the first strBegin and the next
		/// strEnd, and [1] is the text after that strEnd. If strBegin is absent, the result is ["",
		/// strSource]; if strEnd is absent after it, both elements are "".
		/// </summary>
		public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
		{
			string[] array = new string[]
			{
				"",
				""
			};
			int num = strSource.IndexOf(strBegin);
			if (num != -1)
			{
				// Moving the start back by strBegin's length makes the later Substring keep
				// strBegin. For example, "a[x]b" with "[" and "]" gives "[x" instead of "x".
				if (includeBegin)
				{
					num -= strBegin.Length;
				}
				strSource = strSource.Substring(num + strBegin.Length);
				int num2 = strSource.IndexOf(strEnd);
				if (num2 != -1)
				{
					// Extending the cut by strEnd's length keeps strEnd in [0], but [1] still
					// skips a further strEnd length. For example, "a[x]bc" with includeEnd gives
					// "x]" and "c", and "a[x]b" gives "x]" and "".
					if (includeEnd)
					{
						num2 += strEnd.Length;
					}
					array[0] = strSource.Substring(0, num2);
					// The tail is taken only when characters remain past strEnd, so text ending
					// exactly at strEnd leaves [1] as "".
					if (num2 + strEnd.Length < strSource.Length)
					{
						array[1] = strSource.Substring(num2 + strEnd.Length);
					}
				}
			}
			else
			{
				array[1] = strSource;
			}
			return array;
		}
	}
}
