using System;
using System.Windows;

namespace BriveRia
{
    /// <summary>
    /// Start: the database from the settings key, then the settings window named on the command line
    /// (its class name, e.g. "BriveRia.exe SettingsImages"), SettingsSecurity when none is given.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MPF.ConnString = "DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.GetKey("ServerIP") + ";user id=" + MPF.GetKey("ServerUser") + ";password=" + MPF.base64Decode(MPF.GetKey("ServerPassword"));
            string name = e.Args.Length > 0 ? e.Args[0] : "SettingsSecurity";
            ((Window)Activator.CreateInstance(Type.GetType("BriveRia." + name, true, true))).Show();
        }
    }
}
