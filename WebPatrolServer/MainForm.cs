/*
 * Runs the server window: the constructor passes the two flags to a Listen, and Load gives it the
 * window's controls, a new client list and a socket bound to the port before starting ListenClient
 * on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WebPatrolServer8;

namespace WebPatrolServer
{
    public partial class MainForm : Form
    {
        internal Listen listen = new Listen();
        private int port;

        public MainForm(int Port, bool NoCheck, bool For3G)
        {
            InitializeComponent();
            port = Port;
            listen.NoCheck = NoCheck;
            listen.For3G = For3G;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            listen.list = list;
            listen.checkBox1 = checkBox1;
            listen.infoBox = infoBox;
            listen.notifyIcon = notifyIcon;
            listen.clients = new List<ClientInfo>();
            listen.server = ListenSocket.Bind(port);
            ListenSocket.Run(listen.ListenClient);
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the socket makes the blocked accept throw, which ends the listening thread.
            listen.RequestStop();
            listen.server.Close();
        }
    }
}
