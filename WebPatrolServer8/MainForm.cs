/*
 * Runs the simpler server window: Load gives a Listen the list, the tray icon, a new client list
 * and a socket bound to the port, then starts ListenClient on a background thread; closing asks it
 * to stop and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WebPatrolServer8
{
    public partial class MainForm : Form
    {
        internal Listen listen = new Listen();
        private int port;

        public MainForm(int Port)
        {
            InitializeComponent();
            port = Port;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            listen.list = list;
            listen.notifyIcon = notifyIcon;
            listen.clients = new List<ClientInfo>();
            listen.server = ListenSocket.Bind(port);
            ListenSocket.Run(listen.ListenClient);
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            listen.RequestStop();
            listen.server.Close();
        }
    }
}
