/*
 * Serves one TCP connection on its own thread: the thread reads newline-terminated UTF-8 lines,
 * tests each against a fixed order of tag patterns (close, authentication, data relay, ack, nack,
 * register, login, id, online list) and answers on the same stream. Other threads hand it outgoing
 * lines through PostMessage, which only queues them; the owning thread drains the queue in
 * ProcessMessages while it waits for input, so every stream write comes from that thread. syncRoot
 * guards state, id and stream, and messagesLock guards the queue. Start must run before anything
 * is read. The finally of the thread body clears the user's online_users row, broadcasts the close
 * and calls Close.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
namespace NetServer
{
	public enum OnlineClientState
	{
		Unstarted,
		Started,
		LoggedIn,
		Closed
	}
    class OnlineClient
	{
		/// <summary>
		/// Largest number of bytes ReadLine accepts before the newline; the 60001st byte raises
		/// DataTooBigException.
		/// </summary>
		static readonly int MaxDataSize = 60000;
		TcpClient client;
		Thread thread;
		object syncRoot;
		/// <summary>
		/// Stays 0 until a successful login sets it to the user's row id; other clients look this
		/// client up by it through OnlineClientList.Find.
		/// </summary>
		int id = 0;
		string username = "";
		NetworkStream stream;
		OnlineClientState state;
		OnlineDatabase database;
		OnlineClientList clients;
        /// <summary>
        /// Lines waiting to be written by this client's own thread; filled from any thread and
        /// guarded by messagesLock, not syncRoot.
        /// </summary>
        Queue<string> messages;
		object messagesLock;
		/// <summary>
		/// Opens its own database connection at once, but no thread runs until Start; state begins
		/// as Unstarted.
		/// </summary>
		public OnlineClient(TcpClient client, string connectionString, OnlineClientList clients)
		{
			syncRoot = new object();
			this.clients = clients;
			this.client = client;
			stream = null;
			state = OnlineClientState.Unstarted;
			database = new OnlineDatabase(connectionString);
            thread = new Thread(OnlineClientStart);
			messages = new Queue<string>();
			messagesLock = new object();
		}
		/// <summary>
		/// Starts the thread at most once; a second call, or a call after Close, finds state no
		/// longer Unstarted and does nothing.
		/// </summary>
		public void Start()
		{
			lock(syncRoot)
			{
				if(state == OnlineClientState.Unstarted)
				{
					thread.Start();
					state = OnlineClientState.Started;
				}
			}
		}
		public OnlineClientState State
		{
			get
			{
				lock(syncRoot)
				{
					return state;
				}
			}
		}
		public int ID
		{
			get
			{
				lock(syncRoot)
				{
					return id;
				}
			}
		}
		/// <summary>
		/// Marks the client Closed, which the reader loop checks and OnlineClientList.Sweep uses to
		/// drop it. It runs from the thread's finally and from OnlineClientList.Dispose, and the
		/// null check keeps a second call from touching the stream again. An Unstarted client is
		/// left as it is.
		/// </summary>
		public void Close()
		{
			lock(syncRoot)
			{
				if(state != OnlineClientState.Unstarted)
				{
					if(stream != null)
					{
						stream.Close();
						stream = null;
					}
					client.Close();
					database.Dispose();
					state = OnlineClientState.Closed;
				}
			}
		}
		/// <summary>
		/// Formats with the invariant culture and queues the result; for example
		/// "&lt;close&gt;id={0}&lt;/close&gt;" with 7 queues "&lt;close&gt;id=7&lt;/close&gt;". The
		/// line is written later by the owner's thread, so posting never waits on the network.
		/// </summary>
		public void PostMessage(string message, params object[] args)
		{
			lock(messagesLock)
			{
				string msg = string.Format(CultureInfo.InvariantCulture, message, args);
				Console.WriteLine("Sending message: {0}: {1}", id, msg);
				messages.Enqueue(msg);
			}
		}
		/// <summary>
		/// Copies the queue out under the lock and writes only after releasing it, so a slow write
		/// does not block other threads that are posting. SendLine adds a newline to each line, so
		/// a posted line that already ends in \n is followed by an empty line.
		/// </summary>
		private void ProcessMessages(Stream stream)
		{
			List<string> sendMessages = new List<string>();
			lock(messagesLock)
			{
				while(messages.Count > 0)
				{
					string msg = messages.Dequeue();
					Console.WriteLine(msg);
					sendMessages.Add(msg);
				}
			}
			foreach(string msg in sendMessages)
			{
				SendLine(stream, "{0}", msg);
			}
		}
		/// <summary>
		/// Handles one line per loop pass until a handler breaks, the peer disconnects, the idle
		/// limit passes or an exception escapes. If Close already ran, it returns without reading.
		/// </summary>
		void OnlineClientStart()
		{
			lock(syncRoot)
			{
				if(state == OnlineClientState.Closed)
					return;
                // Taken under syncRoot so that a concurrent Close sees the stream and closes it.
                stream = client.GetStream();
			}
			try
			{
				while(true)
				{
					Console.WriteLine("Waiting for data");
					lock(syncRoot)
					{
						if(state == OnlineClientState.Closed)
							break;
					}
					if(!client.Connected)
						break;
					// Polls every 10 ms and flushes queued lines on each tick; after 30001 ticks
					// with no input (about 300 seconds) the count exceeds 30000 and the session
					// ends.
					int count = 0;
					try
					{
						while(!stream.DataAvailable && count <= 30000)
						{
							Thread.Sleep(10);
							count++;
							ProcessMessages(stream);
						}
						if(count > 30000)
							break;
					}
					catch(IOException)
					{
						// A stream closed by Close on another thread shows up here as IOException
						// or ObjectDisposedException and ends the loop without logging.
						break;
					}
					catch(ObjectDisposedException)
					{
						break;
					}
					// Checks again after the wait, because Close may have run while this thread
					// slept.
					lock(syncRoot)
					{
						if(state == OnlineClientState.Closed)
							break;
					}
					// Flushes anything posted during the last tick before ReadLine blocks.
					ProcessMessages(stream);
					// Blocks until a newline or end of stream; at end of stream it returns the
					// bytes read so far, possibly an empty string, which matches no pattern and
					// reaches the final break.
					string line = ReadLine(stream);
					// Masks the value after pass= or <authentication> up to whitespace or '<', so
					// "pass=abc email=x" is logged as "pass=*** email=x".
					Console.WriteLine(Regex.Replace(line, @"(pass=|<authentication>)[^\s<]+", "$1***"));
					// The presence row is deleted here, so the finally finds no row and does not
					// broadcast the close a second time.
					if(line == "<close></close>")
					{
						if(database.QueryHasResults("SELECT id FROM online_users WHERE id=?", id))
						{
							database.ExecuteNonQuery("DELETE * FROM online_users WHERE id=?", id);
							clients.PostMessage("<close>id={0}</close>", id);
						}
						break;
					}
					// The captured text is compared with a fixed value: a match replies success
					// and keeps reading, and any other value replies fail and ends the session.
					Match match = Regex.Match(line, @"<authentication>(.*)<\/authentication>");
					// makeshift authentication
					if(match.Success)
					{
						if(match.Groups[1].ToString() == "918302475")
						{
							SendLine(stream, "<auth>success</auth>");
							continue;
						}
						else
						{
							SendLine(stream, "<auth>fail</auth>");
							break;
						}
					}
					//check for data to send
					match = Regex.Match(line, @"<data>msgid=(.*) recipient=(\d+) data=(.*)<\/data>");
					if(match.Success)
					{
						if(State != OnlineClientState.LoggedIn)
						{
							SendLine(stream, "<result>not_connected</result>");
						}
						else
						{
							int recipientId;
							// TryParse fails on digits that overflow int, such as 99999999999, and
							// the recipient then counts as missing.
							OnlineClient recipient = int.TryParse(match.Groups[2].ToString(), out recipientId) ? clients.Find(recipientId) : null;
							if(recipient == null || recipient.State != OnlineClientState.LoggedIn)
							{
								SendLine(stream, "<result>missing</result>");
							}
							else
							{
								// The sender id comes from this connection, not from the incoming
								// line.
								recipient.PostMessage("<data>msgid={0} sender={1} recipient={2} data={3}</data>\n",
									match.Groups[1].ToString(), id, match.Groups[2].ToString(), match.Groups[3].ToString());
							}
						}
						continue;
					}
					//check for ack return
					match = Regex.Match(line, @"<result>ack recipient=(\d+) data=(.*)<\/result>");
					if(match.Success)
					{
						if(State == OnlineClientState.LoggedIn)
						{
							int recipientId;
							OnlineClient recipient = int.TryParse(match.Groups[1].ToString(), out recipientId) ? clients.Find(recipientId) : null;
							if(recipient != null)
							{
								recipient.PostMessage("<result>ack sender={0} recipient={1} data={2}</result>\n",
									id, match.Groups[1].ToString(), match.Groups[2].ToString());
							}
						}
						continue;
					}
					//check for nack return
					match = Regex.Match(line, @"<result>nack recipient=(\d+) data=(.*)<\/result>");
					if(match.Success)
					{
						if(State == OnlineClientState.LoggedIn)
						{
							int recipientId;
							OnlineClient recipient = int.TryParse(match.Groups[1].ToString(), out recipientId) ? clients.Find(recipientId) : null;
							if(recipient != null)
							{
								recipient.PostMessage("<result>nack sender={0} recipient={1} data={2}</result>\n",
									id, match.Groups[1].ToString(), match.Groups[2].ToString());
							}
						}
						continue;
					}
					//check for register request
					match = Regex.Match(line, @"<register>name=([^;<>,\n\s\""\']+) pass=([^;<>,\n\s\""\']+) email=([^;<>,\s\""\']+)<\/register>");
					if(match.Success)
					{
						if(!database.QueryHasResults("SELECT * from users WHERE login=?;", match.Groups[1].ToString()))
						{
							database.ExecuteNonQuery("INSERT INTO users (login, pass, email, reg_dat, validation) VALUES(?,?,?,0,1);",
							match.Groups[1].ToString(), HashKey(match.Groups[2].ToString()), match.Groups[3].ToString());
							SendLine(stream, "<register>complete</register>");
							continue;
						}
						else
						{
							SendLine(stream, "<register>failed</register>");
							break;
						}
					}
					//if any of the previous two failed and we got a register line, register failed
					//the client will assume the username exists.
					match = Regex.Match(line, @"<register>name=(.*) pass=(.*) email=(.*)<\/register>");
					if(match.Success)
					{
						SendLine(stream, "<register>failed</register>");
						break;
					}
					//check for login request
					match = Regex.Match(line, @"<login>name=([^;<>,\n\s\""]+) pass=([^;<>,\n\s\""]+)<\/login>");
					if(match.Success)
					{
						string name = match.Groups[1].ToString();
						string password = match.Groups[2].ToString();
						// Returns the first matching row keyed by column name, or null when no
						// user has that login.
						Dictionary<string, object> result = database.QueryGetResult("SELECT * FROM users WHERE login=?", name);
						if(result != null)
						{
							int iduser = (int)result["id"];
							string username = (string)result["login"];
							string hash = (string)result["pass"];
							int validation = (int)result["validation"];
							// Both sides are the uppercase hex form from HashKey, so the
							// comparison is an exact string match.
							if(hash != HashKey(password))
							{
								SendLine(stream, string.Format("<login>wrongpass</login>"));
							}
							else
							{
								// An existing online_users row means another connection already
								// holds this account, and the reply is loggedin.
								if(!database.QueryHasResults("SELECT * FROM online_users WHERE id=?", iduser))
								{
									if(validation == 1)
									{
										// id, username and state change together under syncRoot so
										// that Find and State on other threads see either the
										// whole login or none of it.
										lock(syncRoot)
										{
											id = iduser;
											this.username = username;
											state = OnlineClientState.LoggedIn;
										}
                                        database.ExecuteNonQuery("INSERT INTO online_users(id,chara_id) VALUES(?,?);", iduser, iduser);
										SendLine(stream, string.Format("<login>allow id={0}</login>", iduser));
										// The allow reply is written directly; the start notice is
										// queued for every listed client, this one included.
										clients.PostMessage("<start>id={0}</start>", id);
									}
									else
									{
										SendLine(stream, string.Format("<login>need_validation</login>"));
									}
								}
								else
								{
									SendLine(stream, string.Format("<login>loggedin</login>"));
								}
							}
						}
						else
						{
							SendLine(stream, "<login>unavail</login>");
						}
						continue;
					}
					//check for failed login array
					match = Regex.Match(line, @"<login>name=(.*) pass=(.*)<\/login>");
					if(match.Success)
					{
						SendLine(stream, "<login>unavail</login>");
						continue;
					}
					//id request
					match = Regex.Match(line, @"<id>request<\/id>");
					if(match.Success)
					{
						SendLine(stream, "<id>{0}</id>", id);
						continue;
					}
					//character online lite request
					match = Regex.Match(line, @"<character>retrieve_online_lite<\/character>");
					if(match.Success && State == OnlineClientState.LoggedIn)
					{
						// Sends one count line and then one line per online user; "username" is
						// sent as literal text.
						List<Dictionary<string, object>> users = database.QueryGetResults("SELECT id, login FROM users WHERE id IN (SELECT id FROM online_users)");
						if(users.Count > 0)
						{
							SendLine(stream, "<character>retrieve_online_lite num={0}</character>", users.Count);
							for(int i = 0; i < users.Count; ++i)
							{
								SendLine(stream, "<character>{0}|{1}|username|</character>", users[i]["id"], users[i]["login"]);
							}
						}
						else
						{
							SendLine(stream, "<character>|n/a</character>\n");
						}
						continue;
					}
					// Any line that matches none of the patterns above ends the session.
					break;
				}
			}
			catch(OleDbException e)
			{
				// Logs every error record and then the exception itself; the finally still runs
				// afterwards.
				string message = "";
				for (int i = 0; i < e.Errors.Count; i++)
				{
					message += "Index #" + i + "\n" +
						"Message: " + e.Errors[i].Message + "\n" +
						"NativeError: " + e.Errors[i].NativeError + "\n" +
						"Source: " + e.Errors[i].Source + "\n" +
						"SQLState: " + e.Errors[i].SQLState + "\n";
				}
				Console.WriteLine(message);
				Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
			}
			catch(DataTooBigException)
			{
				Console.WriteLine("Data packet was too big, closing");
			}
			catch(IOException)
			{
				Console.WriteLine("Already closed [IOException]");
			}
			catch(DecoderFallbackException)
			{
				// Raised by ReadLine's strict UTF-8 decoder.
				Console.WriteLine("Data was not valid UTF-8, closing");
			}
			finally
			{
				Console.WriteLine("Closing connection {0}", id);
				// Only a logged-in client has a row; the row check avoids a second close broadcast
				// after a close request.
				if(State == OnlineClientState.LoggedIn && database.QueryHasResults("SELECT id FROM online_users WHERE id=?", id))
				{
					database.ExecuteNonQuery("DELETE * FROM online_users WHERE id=?", id);
					clients.PostMessage("<close>id={0}</close>", id);
				}
				Close();
			}
		}
		//Hashing function needs to apply to the client side as well.
		public static string HashKey(string data)
		{
            // SHA-256 of the UTF-8 bytes written as 64 uppercase hex characters, high nibble
            // first, so byte 0x3A becomes "3A". Registration stores this form and login compares
            // against it.
            byte[] key = Encoding.UTF8.GetBytes(data);
            SHA256Managed sha = new SHA256Managed();
			byte[] hash = sha.ComputeHash(key);
			StringBuilder builder = new StringBuilder();
			for(int i = 0; i < hash.Length; ++i)
			{
				builder.Append("0123456789ABCDEF"[hash[i] >> 4]);
				builder.Append("0123456789ABCDEF"[hash[i] & 0xf]);
			}
			return builder.ToString();
		}
		/// <summary>
		/// Reads one byte at a time up to '\n' or end of stream. The newline is dropped and a
		/// preceding '\r' is kept, so the bytes "hi\r\n" give "hi\r".
		/// </summary>
		static string ReadLine(Stream stream)
		{
            List<byte> buf = new List<byte>();
			int totalSize = 0;
			while(true)
			{
				int value = stream.ReadByte();
				if(value == -1 || value == '\n')
					break;
				buf.Add((byte)value);
				++totalSize;
				if(totalSize > MaxDataSize)
				{
					throw new DataTooBigException("The maximum size limit of a single data packet was reached.");
				}
			}
			// The second argument makes decoding throw DecoderFallbackException on invalid bytes
			// instead of substituting characters.
			UTF8Encoding enc = new UTF8Encoding(false, true);
            return enc.GetString(buf.ToArray());
		}
		/// <summary>
		/// Formats twice: once with the current culture for the console and once with the invariant
		/// culture for the wire. It then writes the UTF-8 bytes followed by a single '\n'.
		/// </summary>
		static void SendLine(Stream stream, string str, params object[] args)
		{
			Console.WriteLine("Sending: {0}", string.Format(str, args));
			byte[] buf = Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, str, args));
			stream.Write(buf, 0, buf.Length);
			stream.WriteByte((byte)'\n');
		}
	}
}
