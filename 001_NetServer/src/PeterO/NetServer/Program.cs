/*
 * Reads an optional netserver.xml for the listen host and port, which default to loopback and
 * 4000, resolves the host, and runs the accept loop. Before accepting, it creates test.mdb when
 * missing and empties online_users, so no user appears online from an earlier run. The loop then
 * polls the listener every 10 ms, starts one OnlineClient per connection, and on idle polls
 * sometimes sweeps out closed clients.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Data.OleDb;

namespace PeterO.NetServer {
    class Program {
        /// <summary>
        /// The loop has no exit, so only an exception ends it, and the finally block then stops the
        /// listener.
        /// </summary>
        private static void TcpServer(IPAddress address, int port) {
            Console.WriteLine("Using address {0}, port {1}", address, port);
            TcpListener listener = new TcpListener(address, port);
            listener.Start();
            try {
if(!File.Exists("test.mdb")) {
CreateTest();
}
OleDbConnectionStringBuilder builder=new OleDbConnectionStringBuilder();
builder.Add("Provider","Microsoft.Jet.Oledb.4.0");
builder.Add("Data Source","test.mdb");
using(OleDbConnection odb=new OleDbConnection(builder.ToString())) {
odb.Open();
// Rows left over from an earlier run would otherwise make logins answer "loggedin".
OleDbCommand ocmd=new OleDbCommand("DELETE * FROM online_users",odb);
ocmd.ExecuteNonQuery();
}
                using(OnlineClientList clients = new OnlineClientList()) {
                    Random rand=new Random();
                    while(true) {
                        if(listener.Pending()) {
                            Console.WriteLine("Creating client");
                            OnlineClient client = new OnlineClient(
                               listener.AcceptTcpClient(),builder.ToString(),clients);
                            client.Start();
                            clients.Add(client);
                        } else {
                            Thread.Sleep(10);
                            // Next(5) returns 0 through 4, so a sweep happens on about one idle
                            // poll in five.
                            if(rand.Next(5)==0) {
                                // Once in a while, sweep out
                                // unactive clients.
                                clients.Sweep();
                            }
                        }
                    }
                }
            } finally {
                listener.Stop();
            }
        }

        /// <summary>
        /// Replaces test.mdb with a copy of blank.mdb and adds the two tables the protocol uses. In
        /// users, id is an auto-numbered counter.
        /// </summary>
        private static void CreateTest() {
OleDbConnectionStringBuilder builder=new OleDbConnectionStringBuilder();
File.Delete("test.mdb");
File.Copy("blank.mdb","test.mdb");
builder.Add("Provider","Microsoft.Jet.Oledb.4.0");
builder.Add("Data Source","test.mdb");
using(OleDbConnection odb=new OleDbConnection(builder.ToString())) {
odb.Open();
OleDbCommand ocmd=new OleDbCommand("CREATE TABLE online_users (\r\n"+
"  id int,\r\n  chara_id int,\r\n  login_dat int,\r\n  PRIMARY KEY (id),\r\n"+
"  CONSTRAINT _online_users UNIQUE (chara_id)\r\n"+
")",odb);
ocmd.ExecuteNonQuery();

ocmd=new OleDbCommand("CREATE TABLE users (\r\n"+
"  id counter,\r\n"+
"  login varchar(32) NOT NULL,\r\n  pass varchar(255) NOT NULL,\r\n"+
"  email varchar(255) NOT NULL,\r\n"+
"  reg_dat int,\r\n  validation int,\r\n  PRIMARY KEY (id),\r\n"+
"  CONSTRAINT _users UNIQUE (id)\r\n"+
")",odb);
ocmd.ExecuteNonQuery();
}
        }

        /// <summary>
        /// Maps "localhost" to loopback without a lookup and parses literal addresses. Any other
        /// name goes to DNS and takes the first address, and a failed lookup returns null.
        /// </summary>
        public static IPAddress GetAddressFromHost(string host) {
            if(host == "localhost") {
                return IPAddress.Loopback;
            }
            IPAddress ipaddr;
            if(!IPAddress.TryParse(host, out ipaddr)) {
                try {
                    IPHostEntry entry = Dns.GetHostEntry(host);
                    if(entry != null && entry.AddressList != null) {
                        ipaddr = entry.AddressList[0];
                    } else {
                        return null;
                    }
                } catch(SocketException) {
                    return null;
                }
                return ipaddr;
            }
            return ipaddr;
        }

        // Starts the server.
        public static void Main(string[] args) {
            // Expects <server><ip>host</ip><port>n</port></server>. The port is read only after an
            // ip element, and Int32.Parse throws on non-numeric text.
            int port = 4000;
            string host=IPAddress.Loopback.ToString();
            if(File.Exists("netserver.xml")) {
                using(XmlTextReader file=new XmlTextReader("netserver.xml")) {
                    file.XmlResolver = null;
                    file.MoveToContent();
                    if(file.Name == "server" && file.ReadToDescendant("ip")) {
                        host=file.ReadElementContentAsString();
                        // After ReadElementContentAsString the reader already sits on the next
                        // node, so an adjacent port is read directly and otherwise the siblings
                        // are searched.
                        if(file.Name == "port" || file.ReadToNextSibling("port")) {
                            string data=file.ReadElementContentAsString();
                            port=Int32.Parse(data);
                        }
                    }
                }
            }
            IPAddress address = GetAddressFromHost(host);
            if(address == null) {
                Console.WriteLine("Failed to resolve the host name {0}.", host);
                return;
            }
            TcpServer(address,port);
            Console.WriteLine("Server stopped.");
        }
    }
}
