/*
 * Reads the database connection string, port and the two flags from the application settings and
 * runs the server window with them.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Forms;
using WebPatrolServer8;

namespace WebPatrolServer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            CDatabase.CnnStr = settings["ConnectionString"];
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A missing or malformed setting makes Parse throw before any window opens.
            Application.Run(new MainForm(int.Parse(settings["Port"]), bool.Parse(settings["NoCheck"]), bool.Parse(settings["For3G"])));
        }
    }
}
