// Test helper: 004's service (DorlaLio.RALTAVIOTapiService) brought to where OnStart's product-key gate stands, and the steps after it.
// OnStart runs on a fresh SQL stand-in and a TAPI stand-in lines file up to the gate (RegistryCheck writes the settings and loads them
// into MPF, datacheck makes the RALTAVIO database) and throws there, as it does for every start without a key. A test then calls by
// reflection only the steps after the gate that it needs, in OnStart's order. Nothing in 004 is changed to pass the gate.
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DorlaLio;
using JulMar.Atapi;
using Microsoft.Win32;

namespace Backend.Tests
{
    public sealed class DorlaLioBehindGate : IDisposable
    {
        public const string Gate = "The Product Key is Invalid, Please Enter a Valid Key.";
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly string oldDirectory = Environment.CurrentDirectory, oldLines = Environment.GetEnvironmentVariable("TAPI_STANDIN_LINES");
        Thread listenThread;

        public SqlServerStandIn Sql { get; } = new SqlServerStandIn();
        // the key first: the service opens it when it is made (on a fresh registry, before anything else made it)
        public RegistryKey Settings { get; } = Registry.LocalMachine.CreateSubKey(@"Software\IxteRex\BOCServer");
        public RALTAVIOTapiService Service { get; } = new RALTAVIOTapiService();
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "dorlalio-" + Guid.NewGuid().ToString("N"));
        public string LinesFile => Path.Combine(Dir, "tapilines.txt");
        public TapiManager Tapi => (TapiManager)Field("tapiManager");
        public int SocketPort { get; private set; }

        // lines: the TAPI stand-in's lines file; settings: name, value pairs set in the emptied settings key before the start
        // (RegistryCheck keeps them and loads them into MPF, as for a key that the settings windows filled)
        public DorlaLioBehindGate(string lines, params string[] settings)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(LinesFile, lines);
            foreach (string name in Settings.GetValueNames()) Settings.DeleteValue(name);
            Settings.SetValue("ServerIP", Sql.ServerIP);
            Settings.SetValue("ServerUser", "sa");
            Settings.SetValue("ServerPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes("sa")));
            for (int i = 0; i + 1 < settings.Length; i += 2) Settings.SetValue(settings[i], settings[i + 1]);
            Environment.SetEnvironmentVariable("TAPI_STANDIN_LINES", LinesFile);
            Environment.CurrentDirectory = Dir;
            typeof(MPF).TypeInitializer.Invoke(null, null);   // MPF's in-memory state (devicesArray...) as a new process starts it
            Exception stop = null;
            try { Run("OnStart", new object[] { new string[0] }); }
            catch (TargetInvocationException e) { stop = e.InnerException; }
            if (stop == null || stop.Message != Gate)
            {
                Dispose();
                throw new InvalidOperationException("OnStart did not stop at the product-key gate", stop);
            }
        }

        public object Run(string method, params object[] args) => typeof(RALTAVIOTapiService).GetMethod(method, Members).Invoke(Service, args);

        public object Field(string name) => typeof(RALTAVIOTapiService).GetField(name, Members).GetValue(Service);

        // OnStart after the gate: tapiManager.Initialize, regallphone2, then the three event hooks
        public void RegisterLines()
        {
            Tapi.Initialize();
            Run("regallphone2");
            Hook("LineAdded", "tapiManager_LineAdded");
            Hook("LineChanged", "tapiManager_LineChanged");
            Hook("NewCall", "tapiManager_NewCall");
        }

        void Hook(string tapiEvent, string handler)
        {
            EventInfo e = typeof(TapiManager).GetEvent(tapiEvent);
            e.AddEventHandler(Tapi, Delegate.CreateDelegate(e.EventHandlerType, Service, typeof(RALTAVIOTapiService).GetMethod(handler, Members)));
        }

        // OnStart after the hooks: the dictionaries
        public void LoadArrays()
        {
            Run("loadManualDevices");
            Run("loadLocationObjects");
            Run("loadTodaysPMHist");
            Run("loadDevicestoArray", new object[] { null });
            Run("loadMeetMetoArray", new object[] { null });
        }

        // OnStart's socket listener (EnableSockets) on a free port, as MPF.SocketPort
        public int Listen()
        {
            SocketPort = StandIn.FreePort();
            MPF.SocketPort = SocketPort.ToString();
            typeof(RALTAVIOTapiService).GetField("tcpListener", Members).SetValue(Service, new TcpListener(IPAddress.Any, SocketPort));
            listenThread = new Thread(() => Run("ListenForClients")) { IsBackground = true };
            typeof(RALTAVIOTapiService).GetField("listenThread", Members).SetValue(Service, listenThread);   // as OnStart keeps it, for OnStop
            listenThread.Start();
            Poll(() => StandIn.Answers(SocketPort), "the socket listener");
            return SocketPort;
        }

        // one client message on the socket, and the whole answer (the service closes the connection after it)
        public string Send(string message)
        {
            using (var client = new TcpClient("127.0.0.1", SocketPort) { ReceiveTimeout = 15000 })
            {
                byte[] bytes = Encoding.ASCII.GetBytes(message);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
            }
        }

        public DataTable Rows(string sql)
        {
            using (var conn = new SqlConnection(Sql.ConnectionString("RALTAVIO")))
            {
                var table = new DataTable();
                new SqlDataAdapter(sql, conn).Fill(table);
                return table;
            }
        }

        public object Scalar(string sql)
        {
            DataTable table = Rows(sql);
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        public void Execute(string sql)
        {
            using (var conn = new SqlConnection(Sql.ConnectionString("RALTAVIO")))
            {
                conn.Open();
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        // waits (up to 20 s) until a condition holds, as the service's threads write the tables
        public static void Poll(Func<bool> condition, string what)
        {
            for (int i = 0; i < 400; i++)
            {
                try { if (condition()) return; } catch (SqlException) { }
                Thread.Sleep(50);
            }
            throw new TimeoutException("waited 20 s for " + what);
        }

        public void Dispose()
        {
            if (listenThread != null)
            {
                listenThread.Abort();
                ((TcpListener)Field("tcpListener")).Stop();
            }
            try { Tapi.Shutdown(); } catch (TapiException) { }
            Environment.CurrentDirectory = oldDirectory;
            Environment.SetEnvironmentVariable("TAPI_STANDIN_LINES", oldLines);
            Sql.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
