/*
 * Records one accepted client: its socket, remote endpoint and connection time.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace WebPatrolServer8
{
    public class ClientInfo
    {
        public EndPoint fromIP;
        public DateTime LoginTime;
        public Int64 DeviceID;
        public Socket ClientSocket;                
    }

}
