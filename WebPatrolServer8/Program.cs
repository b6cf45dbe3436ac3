/*
 * Opens the shared database connection before the window exists, so a bad connection string or an
 * unreachable server throws at startup, then runs the server window on the configured port.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Forms;

namespace WebPatrolServer8
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            CDatabase.cnn.ConnectionString = settings["ConnectionString"];
            CDatabase.cnn.Open();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(int.Parse(settings["Port"])));
        }
    }
}
