/*
 * Serves one TCP connection on its own thread. It reads newline-terminated UTF-8 lines and answers
 * them with a line-based tag protocol that covers authentication, registration, login, message
 * relay and an online-user listing. Other threads send to this client through PostMessage, which
 * only queues the text. This client's thread empties that queue while it waits for input and again
 * before it handles each received line, so every stream write happens on this thread. Start
 * launches the thread, and the state is guarded by syncRoot. When the loop ends for any reason,
 * the finally block calls Disconnect, which clears the login and closes the socket and database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PeterO.NetServer {
    /// <summary>
    /// Start sets Started, a successful login sets LoggedIn, and Close sets Closed from any state;
    /// OnlineClientList.Sweep removes clients that are Closed.
    /// </summary>
    public enum OnlineClientState {
        Unstarted = 0,
        Started = 1,
        LoggedIn = 2,
        Closed = 3
    }

    internal class OnlineClient {
        private TcpClient client;
        private Thread thread;
        private object syncRoot;
        /// <summary>
        /// Stays zero until a login assigns the database user id, so every client that has not
        /// logged in reports ID 0 to Find.
        /// </summary>
        private int id;
        private NetworkStream stream;
        private string username="";
        private OnlineClientState state;
        private OnlineDatabase database;
        private OnlineClientList clients;
        /// <summary>
        /// Holds lines posted by other threads for this client. It is guarded by messagesLock
        /// rather than syncRoot, so posting does not contend with state reads.
        /// </summary>
        private Queue<string> messages;
        private object messagesLock;

/// <summary>
/// Byte limit for one received line, not counting the newline: 60000 bytes pass, and the 60001st
/// byte makes ReadLine throw.
/// </summary>
private static readonly int MaxDataSize=60000;

        public OnlineClient(TcpClient client, string connectionString,
                            OnlineClientList clients) {
            this.syncRoot = new object();
            this.clients = clients;
            this.client = client;
            this.stream = null;
            this.state = OnlineClientState.Unstarted;
            // Each client opens its own connection. The OnlineDatabase constructor only logs an
            // open failure, so the failure surfaces at the first query.
            this.database = new OnlineDatabase(connectionString);
            this.thread = new Thread(this.OnlineClientStart);
            this.messages = new Queue<string>();
            this.messagesLock = new object();
        }

        /// <summary>
        /// Only an Unstarted client launches its thread, so repeated calls do not reach
        /// Thread.Start twice.
        /// </summary>
        public void Start() {
            lock(this.syncRoot) {
                if(this.state == OnlineClientState.Unstarted) {
                    this.thread.Start();
                    this.state = OnlineClientState.Started;
                }
            }
        }

        public OnlineClientState State {
            get {
                lock(this.syncRoot) {
                    return this.state;
                }
            }
        }

        public int ID {
            get {
                lock(this.syncRoot) {
                    return this.id;
                }
            }
        }

        public void Dispose() {
            this.Close();
        }

        /// <summary>
        /// This can run on another thread, for example from the list's Dispose. The stream and
        /// database are nulled under the lock so a second call skips them, and the state becomes
        /// Closed, which the read loop checks.
        /// </summary>
        public void Close() {
            lock(this.syncRoot) {
                if(this.stream != null) {
                    this.stream.Close();
                    this.stream = null;
                }
                this.client.Close();
                if(this.database != null) {
                    this.database.Dispose();
                    this.database = null;
                }
                this.state = OnlineClientState.Closed;
            }
        }

        /// <summary>
        /// The database row is removed and the close tag is broadcast only for a logged-in user
        /// whose online_users row still exists. The broadcast reaches every listed client,
        /// including this one.
        /// </summary>
        private void Disconnect() {
            if(this.State == OnlineClientState.LoggedIn && this.database != null) {
                if(this.database.QueryHasResults("SELECT id FROM online_users WHERE id=?",
                                                 this.id)) {
                    this.database.ExecuteNonQuery("DELETE * FROM online_users WHERE id=?",
                                                  this.id);
                    this.clients.PostMessage("<close>id={0}</close>", this.id);
                }
            }
            this.Close();
        }

        public void PostMessage(string message, params object[] args) {
            // Formatting happens here with the invariant culture, so the queue holds finished
            // text.
            string formattedMessage = String.Format(CultureInfo.InvariantCulture, message, args);
            Console.WriteLine("Posting message: {0}: {1}", this.id, formattedMessage);
            lock(this.messagesLock) {
                this.messages.Enqueue(formattedMessage);
            }
        }

        /// <summary>
        /// Copies the queue under the lock and writes afterwards, so a slow socket write never
        /// holds up threads that are posting.
        /// </summary>
        private void ProcessMessages(Stream stream) {
            List<string> messages = new List<string>();
            lock(this.messagesLock) {
                while(this.messages.Count > 0) {
                    string message = this.messages.Dequeue();
                    messages.Add(message);
                }
            }
            foreach(string message in messages) {
                Console.WriteLine(message);
                // The already-formatted text is passed through "{0}", so any braces inside it are
                // not parsed as format items again.
                SendLine(stream, "{0}", message);
            }
        }

        private void OnlineClientStart() {
            lock(this.syncRoot) {
                if(this.state == OnlineClientState.Closed) {
                    return;
                }
                // The stream is taken under the lock, so a Close that happened before the thread
                // ran ends the thread here.
                this.stream = this.client.GetStream();
            }
            try {
                while(true) {
                    Console.WriteLine("Waiting for data");
                    lock(this.syncRoot) {
                        if(this.state == OnlineClientState.Closed) {
                            break;
                        }
                    }
                    if(!this.client.Connected) {
                        break;
                    }
                    try {
                        // The loop polls every 10 ms. Every 1000 idle polls, roughly 10 seconds,
                        // it sends a ping. After more than 30000 polls, roughly five minutes
                        // without data, it closes the connection.
                        int idleCount = 0;
                        bool closing = false;
                        while(!this.stream.DataAvailable) {
                            Thread.Sleep(10);
                            idleCount++;
                            this.ProcessMessages(this.stream);
                            if(idleCount % 1000 == 0) {
                                Ping(this.stream);
                            }
                            if(idleCount > 30000 || !this.client.Connected) {
                                Console.WriteLine("Closing due to inactivity");
                                closing = true;
                                break;
                            }
                        }
                        if(closing) {
                            break;
                        }
                    } catch(System.IO.IOException) {
                        Console.WriteLine("Already closed [IOException]");
                        break;
                    } catch(ObjectDisposedException) {
                        Console.WriteLine("Already closed [ObjectDisposedException]");
                        break;
                    }
                    lock(this.syncRoot) {
                        if(this.state == OnlineClientState.Closed) {
                            break;
                        }
                    }
                    this.ProcessMessages(this.stream);
                    // ReadLine blocks until a newline arrives or the stream ends. At the end of
                    // the stream it returns what it has, possibly an empty string, which then
                    // matches no pattern and ends the loop.
                    string line = ReadLine(this.stream);
// Password values are replaced with *** before the line is logged.
Console.WriteLine(Regex.Replace(line, "pass=[^\\s<]*", "pass=***"));
                    if(line == "<close></close>") {
                        break;
                    }
                    // The patterns are tried in order and the first match decides the reply. A
                    // line that matches none of them ends the connection.
                    Match match=Regex.Match(line,
                                            "<authentication>(.*)<\\/authentication>");
if(match.Success) {
string key=match.Groups[1].ToString();
// The captured key is compared with a fixed literal. Success only sends a reply and changes no
// state; failure ends the connection.
if(key=="918302475") {
SendLine(this.stream,"<auth>success</auth>");
} else {
SendLine(this.stream,"<auth>fail</auth>");
break;
}
                 } else {
                    match=Regex.Match(line,
                      "<data>msgid=(.*) recipient=(\\d+) data=(.*)<\\/data>");
                    if(match.Success) {
// Relaying requires the sender to be logged in and the recipient to be a listed client that is
// also logged in. The posted text ends in a newline and SendLine adds another.
if(this.State!=OnlineClientState.LoggedIn) {
SendLine(this.stream,"<result>not_connected</result>");
} else {
int recipient;
// TryParse fails for digit strings that overflow an int, such as 99999999999, so cl is null and
// the reply is "missing".
OnlineClient cl=int.TryParse(match.Groups[2].ToString(),out recipient) ?
  this.clients.Find(recipient) : null;
if(cl==null || cl.State!=OnlineClientState.LoggedIn) {
SendLine(this.stream,"<result>missing</result>");
} else {
cl.PostMessage("<data>msgid={0} sender={1} recipient={2} data={3}</data>\n",
match.Groups[1].ToString(),this.id,match.Groups[2].ToString(),
              match.Groups[3].ToString());
}
}
                    } else {
         match=Regex.Match(line,
           "<result>ack recipient=(\\d+) data=(.*)<\\/result>");
         if(match.Success) {
// Acks are forwarded only from a logged-in sender to a listed recipient. Nothing is sent back when
// the recipient is not found.
if(this.State==OnlineClientState.LoggedIn) {
    int recipient;
    OnlineClient cl=int.TryParse(match.Groups[1].ToString(),out recipient) ?
      this.clients.Find(recipient) : null;
    if(cl!=null) {
      cl.PostMessage("<result>ack sender={0} recipient={1} data={2}</result>\n",
      this.id,match.Groups[1].ToString(),match.Groups[2].ToString());
    }
}
         } else {
    match=Regex.Match(line,
      "<result>nack recipient=(\\d+) data=(.*)<\\/result>");
    if(match.Success) {
// Nacks follow the same rules as acks: the sender must be logged in, and nothing comes back when
// the recipient is missing.
if(this.State==OnlineClientState.LoggedIn) {
    int recipient;
    OnlineClient cl=int.TryParse(match.Groups[1].ToString(),out recipient) ?
      this.clients.Find(recipient) : null;
    if(cl!=null) {
      cl.PostMessage("<result>nack sender={0} recipient={1} data={2}</result>\n",
      this.id,match.Groups[1].ToString(),match.Groups[2].ToString());
    }
}
    } else {
    // The strict pattern rejects separators, angle brackets, quotes and whitespace in each field.
    match=Regex.Match(line,"<register>name=([^;<>,\\n\\s\\\"\\']+) "+
      "pass=([^;<>,\\n\\s\\\"\\']+) email=([^;<>,\\s\\\"\\']+)<\\/register>");
    if(match.Success) {
// A new login is stored with the hashed password and validation set to 1, so it can log in at
// once. An existing login gets "failed" and the connection is closed.
if(!this.database.QueryHasResults("SELECT * from users WHERE login=?;",
      match.Groups[1].ToString())) {
    this.database.ExecuteNonQuery("INSERT INTO users "+
      "(login, pass, email, reg_dat, validation) "+
      "VALUES(?,?,?,0,1);",
      match.Groups[1].ToString(), OnlineClient.HashKey(match.Groups[2].ToString()),
      match.Groups[3].ToString());
SendLine(this.stream,"<register>complete</register>");
 continue;
} else {
SendLine(this.stream,"<register>failed</register>");
break;
}
    } else {
// A registration that failed the strict pattern is caught here and answered "failed" before the
// connection is closed.
match=Regex.Match(line,
  "<register>name=(.*) pass=(.*) email=(.*)<\\/register>");
if(match.Success) {
SendLine(this.stream,"<register>failed</register>");
break;
} else {
match=Regex.Match(line,
  "<login>name=([^;<>,\\n\\s\\\"]+) pass=([^;<>,\\n\\s\\\"]+)<\\/login>");
if(match.Success) {
string name=match.Groups[1].ToString();
string pass=match.Groups[2].ToString();
// QueryGetResult returns the first matching row as a column dictionary, or null when no user has
// that login.
Dictionary<string, object> results=this.database.QueryGetResult(
       "SELECT * FROM users WHERE login=?", name);
if(results!=null) {
    int dbid=(int)results["id"];
    string dblogin=(string)results["login"];
    string dbpass=(string)results["pass"];
    int dbvalid=(int)results["validation"];
    // The stored value is the uppercase hex SHA-256 from HashKey, so the typed password is hashed
    // the same way before comparing.
    if(dbpass!=OnlineClient.HashKey(pass)) {
     SendLine(this.stream,String.Format("<login>wrongpass</login>"));
    } else if(this.database.QueryHasResults(
           "SELECT * FROM online_users WHERE id=?",dbid)) {
     SendLine(this.stream,String.Format("<login>loggedin</login>"));
    } else {
     if(dbvalid==1) {
       // The id, name and state are set together under the lock so that Find and State on other
       // threads see a consistent login.
       lock(this.syncRoot) {
        this.id=dbid;
        this.username=dblogin;
        this.state=OnlineClientState.LoggedIn;
       }
       this.database.ExecuteNonQuery(
          "INSERT INTO online_users(id,chara_id) VALUES(?,?);",
          dbid,dbid);
       SendLine(this.stream,
          String.Format("<login>allow id={0}</login>",dbid));
          // The start tag goes to every listed client, including this one.
          this.clients.PostMessage("<start>id={0}</start>",this.id);
     } else {
       SendLine(this.stream,String.Format("<login>need_validation</login>"));
     }
    }
} else {
SendLine(this.stream,"<login>unavail</login>");
}
    } else {
       match=Regex.Match(line,
          "<login>name=(.*) pass=(.*)<\\/login>");
       // A malformed login gets "unavail" but the connection stays open, unlike a malformed
       // registration.
       if(match.Success) {
         SendLine(this.stream,"<login>unavail</login>");
       } else
       {
          match=Regex.Match(line,"<id>request<\\/id>");
          if(match.Success) {
              // This reply also works before login and then returns 0.
              SendLine(this.stream,"<id>{0}</id>",this.id);
          } else {
              match=Regex.Match(line,"<character>retrieve_online_lite<\\/character>");
              // The listing request is the last pattern tried. Any other line, or this request
              // from a client that is not logged in, ends the connection.
              if(!match.Success || this.State!=OnlineClientState.LoggedIn) {
                 break;
              } else {
                // Sends a count line, then one "id|login|username|" line per user present in
                // online_users. When there are none it sends "|n/a" instead.
                List<Dictionary<string, object>> results=this.database.QueryGetResults(
                   "SELECT id, login FROM users WHERE id IN (SELECT id FROM online_users)");
                if(results.Count>0) {
                    SendLine(this.stream,"<character>retrieve_online_lite num={0}</character>",
                     results.Count);
                    for(int i=0;i<results.Count;i++) {
                     SendLine(this.stream,"<character>{0}|{1}|username|</character>",
                      results[i]["id"],results[i]["login"]);
                    }
                } else {
                    SendLine(this.stream,"<character>|n/a</character>\n");
                }
              }
          }
       }
    }
}
}
}
    }
         }
                    }
                }
            } catch(System.Data.OleDb.OleDbException ex) {
// Collects each provider error entry into one log message. The finally block still disconnects
// afterwards.
String message="";
for(int i=0;i<ex.Errors.Count;i++) {
    message+="Index #" + i + '\n' +
             "Message: " + ex.Errors[i].Message + '\n' +
             "NativeError: " + ex.Errors[i].NativeError + '\n' +
             "Source: " + ex.Errors[i].Source + '\n' +
             "SQLState: " + ex.Errors[i].SQLState + '\n';
} 
Console.WriteLine(message);
                Console.WriteLine(ex.Message);
Console.WriteLine(ex.StackTrace);
            } catch(DataTooBigException) {
                Console.WriteLine("Data packet was too big, closing");
            } catch(System.IO.IOException) {
                Console.WriteLine("Already closed [IOException]");
            } catch(DecoderFallbackException) {
                Console.WriteLine("Data was not valid UTF-8, closing");
            } finally {
    // This runs whatever ended the loop, so Disconnect always follows.
    Console.WriteLine("Closing connection {0}",this.id);
    this.Disconnect();
            }
        }

        /// <summary>
        /// Reads one byte at a time until LF (10) or end of stream; the LF is dropped and any CR is
        /// kept, so bytes 'h','i',13,10 give "hi\r".
        /// </summary>
        private static string ReadLine(Stream stream) {
            List<byte> data=new List<byte>();
            int totalSize=0;
            while(true) {
                int c=stream.ReadByte();
                if(c==-1 || c==10) {
break;
                }
                data.Add((byte)c);
                totalSize++;
                if(totalSize > OnlineClient.MaxDataSize) {
                    throw new DataTooBigException(
                       "The maximum size limit of a single data packet was reached.");
                }
            }
    // The second argument makes invalid UTF-8 throw DecoderFallbackException, which the read loop
    // catches, instead of substituting characters.
    UTF8Encoding encoding = new UTF8Encoding(false, true);
    return encoding.GetString(data.ToArray());
        }

        /// <summary>
        /// Produces the SHA-256 of the UTF-8 bytes as 64 uppercase hex digits. For example, the
        /// byte 0x3A gives '3' from its high nibble and 'A' from its low nibble.
        /// </summary>
        public static string HashKey(string data) {
byte[] bytes=Encoding.UTF8.GetBytes(data);
SHA256Managed sha=new SHA256Managed();
byte[] result=sha.ComputeHash(bytes);
StringBuilder sb=new StringBuilder();
          for (int i=0;i<result.Length;i++) {
            sb.Append("0123456789ABCDEF"[result[i]>>4]);
            sb.Append("0123456789ABCDEF"[result[i]&0x0F]);
          }
return sb.ToString();
        }

        private static void Ping(Stream stream) {
            // Send a junk code so the client can know the server's state.
            stream.WriteByte(10);
        }

        /// <summary>
        /// Sends the text with the invariant culture and ends it with one LF. The console copy is
        /// formatted with the current culture instead.
        /// </summary>
        private static void SendLine(Stream stream, string str, params object[] args) {
    Console.WriteLine("Sending: {0}", String.Format(str,args));
            byte[] buffer = Encoding.UTF8.GetBytes(
       String.Format(CultureInfo.InvariantCulture, str, args));
            stream.Write(buffer, 0, buffer.Length);
            stream.WriteByte(10);
        }
    }
}
