/*
 * Main takes the address and port from an optional netserver.xml, falling back to loopback and
 * 4000, and calls TcpServer. TcpServer clears the online_users table, then loops forever: it
 * accepts each pending connection into a started OnlineClient that shares one connection string
 * and one client list, and it sweeps closed clients when idle. CreateTest builds a fresh test.mdb
 * from blank.mdb with the two tables the clients query; Main does not call it.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
namespace NetServer
{
	class Program
	{
		//<summary> Server root </summary>
		static void TcpServer(IPAddress address, int port)
		{
			Console.WriteLine("Using address {0}, port {1}", address, port);
			TcpListener socket = new TcpListener(address, port);
			socket.Start();
			try
			{
				// This connection string is reused for the startup cleanup and for every client.
				OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
				builder.Add("Provider", "Microsoft.Jet.Oledb.4.0");
				builder.Add("Data Source", "Test.mdb");
				OleDbConnection connection = new OleDbConnection(builder.ToString());
				using(connection)
				{
					connection.Open();
					// Clears presence rows left from an earlier run, which would otherwise make
					// login answer loggedin for those users.
					OleDbCommand cmd = new OleDbCommand("DELETE * FROM online_users", connection);
					cmd.ExecuteNonQuery();
				}
				OnlineClientList clients = new OnlineClientList();
				using(clients)
				{
					Random chance = new Random();
					while(true)
					{
						// Polling Pending keeps the loop from blocking in Accept, so the sweep can
						// run between connections.
						if(socket.Pending())
						{
							Console.WriteLine("Creating client");
							OnlineClient client = new OnlineClient(socket.AcceptTcpClient(), builder.ToString(), clients);
							// The client starts before it is added, so it may already be Closed
							// when listed; Sweep removes it later.
							client.Start();
							clients.Add(client);
						}
						else
						{
							Thread.Sleep(10);
							// Runs on about 1 in 5 idle ticks, so a sweep happens roughly every 50
							// ms on average.
							if(chance.Next(5) == 0)
							{
								clients.Sweep();
							}
						}
					}
				}
			}
			finally
			{
				socket.Stop();
			}
		}
		static void CreateTest()
		{
			OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
			// File.Delete does nothing when test.mdb is absent.
			File.Delete(@"test.mdb");
			File.Copy(@"blank.mdb", @"test.mdb");
			builder.Add("Provider", "Microsoft.Jet.Oledb.4.0");
			builder.Add("Data Source", @"test.mdb");
			using(OleDbConnection conn = new OleDbConnection(builder.ToString()))
			{
				conn.Open();
				OleDbCommand cmd = new OleDbCommand(
				"CREATE TABLE online_users (\r\n" +
				"  id int,\r\n" +
				"  chara_id int,\r\n" +
				"  login_dat int,\r\n" +
				"  PRIMARY KEY (id),\r\n" +
				"  CONSTRAINT _online_users UNIQUE (chara_id)\r\n" +
				")", conn);
				cmd.ExecuteNonQuery();
				// The counter id assigns user ids automatically, and validation is the column that
				// login checks.
				cmd = new OleDbCommand("CREATE TABLE users (\r\n" +
				"  id counter,\r\n" +
				"  login varchar(32) NOT NULL,\r\n" +
				"  pass varchar(255) NOT NULL,\r\n" +
				"  email varchar(255) NOT NULL,\r\n" +
				"  reg_dat int,\r\n" +
				"  validation int,\r\n" +
				"  PRIMARY KEY (id),\r\n" +
				"  CONSTRAINT _users UNIQUE (id)\r\n" +
				")", conn);
				cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Expects &lt;server&gt;&lt;ip&gt;…&lt;/ip&gt;&lt;port&gt;…&lt;/port&gt;&lt;/server&gt;,
		/// with port as the next sibling of ip. "localhost" maps to loopback, and any other value
		/// goes to IPAddress.Parse, which throws on bad input.
		/// </summary>
		public static void Main(string[] args)
		{
			int port = 4000;
			IPAddress address = IPAddress.Loopback;
			if(File.Exists("netserver.xml"))
			{
				using(XmlTextReader reader = new XmlTextReader("netserver.xml"))
				{
					// With no resolver, external entities and DTDs referenced by the file are not
					// fetched.
					reader.XmlResolver = null;
					reader.MoveToContent();
					if(reader.Name == "server" && reader.ReadToDescendant("ip"))
					{
						string ip = reader.ReadElementContentAsString();
						if(ip == "localhost")
							address = IPAddress.Loopback;
						else
							address = IPAddress.Parse(ip);
						if(reader.ReadToNextSibling("port"))
						{
							string p = reader.ReadElementContentAsString();
							port = int.Parse(p);
						}
					}
				}
			}
			TcpServer(address, port);
			Console.WriteLine("Server stopped.");
		}
	}
}
