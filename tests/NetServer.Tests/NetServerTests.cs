/*
 * Runs the built NetServer as a child process and checks its line-based tag protocol end to end
 * over loopback TCP. The constructor picks a free port, writes the config and starts the server,
 * taking the server's first output line as proof that it is up; Dispose kills the process tree and
 * deletes the folder. The helpers build on each other: Connect retries until the listener accepts,
 * Register checks the completion reply, LogIn checks the allow and start replies, and
 * LogInAliceAndBob leaves two logged-in clients with no unread lines. Tests that span two server
 * runs call StopServer and then StartServer, which replaces the one process field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PeterO.NetServer.Tests {
    // Each test starts the built server as its user does, in a folder of its own that holds
    // blank.mdb and a netserver.xml for 127.0.0.1 and a free port, and talks to it over TCP.
    public sealed class NetServerTests : IDisposable {
        private readonly string folder;
        private readonly int port;
        private Process server;

        public NetServerTests() {
            // xUnit builds a new instance for each test, so each test gets a fresh folder and its
            // own database file.
            this.folder = Directory.CreateTempSubdirectory("netserver").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "blank.mdb"),
                Path.Combine(this.folder, "blank.mdb"));
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so that the server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(this.folder, "netserver.xml"),
                "<server><ip>127.0.0.1</ip><port>" + this.port + "</port></server>");
            this.StartServer();
        }

        private void StartServer() {
            var info = new ProcessStartInfo("dotnet") {
                WorkingDirectory = this.folder,
                RedirectStandardOutput = true,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NetServer.dll"));
            this.server = Process.Start(info);
            // Reading this line blocks until the server has written it, and the test fails here if
            // the text differs.
            Assert.Equal("Using address 127.0.0.1, port " + this.port,
                this.server.StandardOutput.ReadLine());
            // The rest of the output is drained in the background, so the redirected pipe cannot
            // fill up and block the server's writes.
            this.server.StandardOutput.ReadToEndAsync();
        }

        private void StopServer() {
            // Kill(true) ends the whole process tree, and WaitForExit makes sure it is gone before
            // the folder is deleted or a new server binds the port.
            this.server.Kill(true);
            this.server.WaitForExit();
        }

        public void Dispose() {
            this.StopServer();
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Wraps one TCP connection: writes go straight to the stream as bytes, and reads go
        /// through a UTF-8 reader without a byte order mark, one line at a time.
        /// </summary>
        private sealed class Client : IDisposable {
            private readonly TcpClient tcp;
            private readonly StreamReader reader;

            public Client(TcpClient tcp) {
                this.tcp = tcp;
                // With a 10-second receive timeout, a missing reply fails the test with an
                // exception instead of hanging it.
                this.tcp.ReceiveTimeout = 10000;
                this.reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            }

            public void Send(string line) {
                // Each protocol message is exactly one line ending in a newline byte.
                this.Send(Encoding.UTF8.GetBytes(line + "\n"));
            }

            public void Send(byte[] bytes) {
                this.tcp.GetStream().Write(bytes, 0, bytes.Length);
            }

            // Drops the connection with a reset, as a client that fails does.
            public void Reset() {
                // Closing with a zero linger time sends a reset rather than an orderly shutdown.
                this.tcp.Client.Close(0);
            }

            // The next line that is not empty (Ping), or null once the server has closed.
            public string Receive() {
                string line;
                do {
                    // ReadLine returns null at the end of the stream, and null ends the loop, so a
                    // closed connection is reported and never skipped.
                    line = this.reader.ReadLine();
                } while (line == "");
                return line;
            }

            public void Dispose() {
                this.tcp.Dispose();
            }
        }

        private Client Connect() {
            // The server prints its address just before it listens.
            for (int tries = 0; ; tries++) {
                // Attempts 0 to 49 are caught and followed by a 100 ms wait, about 5 seconds in
                // all; on attempt 50 the filter is false and the SocketException propagates.
                try {
                    return new Client(new TcpClient("127.0.0.1", this.port));
                } catch (SocketException) when (tries < 50) {
                    Thread.Sleep(100);
                }
            }
        }

        private Client Register(string name) {
            Client client = this.Connect();
            // The fields are space-separated key=value pairs inside one tag; the email is built
            // from the name.
            client.Send("<register>name=" + name + " pass=secret email=" + name + "@example.com</register>");
            Assert.Equal("<register>complete</register>", client.Receive());
            return client;
        }

        // Logs in a registered user; ids are numbered from 1 in the order of registration.
        private static void LogIn(Client client, string name, int id) {
            client.Send("<login>name=" + name + " pass=secret</login>");
            // A successful login answers allow with the id and then sends the start broadcast,
            // which the client that logged in also receives.
            Assert.Equal("<login>allow id=" + id + "</login>", client.Receive());
            Assert.Equal("<start>id=" + id + "</start>", client.Receive());
        }

        // Alice (id 1) and bob (id 2), both logged in, each having seen the other's start.
        private Client[] LogInAliceAndBob() {
            Client alice = this.Register("alice");
            Client bob = this.Register("bob");
            LogIn(alice, "alice", 1);
            // Bob is connected but not yet logged in, and he still receives alice's start.
            Assert.Equal("<start>id=1</start>", bob.Receive());
            LogIn(bob, "bob", 2);
            Assert.Equal("<start>id=2</start>", alice.Receive());
            return new[] { alice, bob };
        }

        [Fact]
        public void StartMakesDatabaseOnceAndEmptiesOnlineUsers() {
            using (Client alice = this.Register("alice")) {
                // Registration alone is enough to create test.mdb in the server's working folder.
                Assert.True(File.Exists(Path.Combine(this.folder, "test.mdb")));
                LogIn(alice, "alice", 1);
                // The server is stopped while alice is still connected; StartServer then replaces
                // the process field, so Dispose stops the new process.
                this.StopServer();
            }
            this.StartServer();
            using (Client again = this.Connect()) {
                // Alice keeps id 1 after the restart, so the user record persists, but the login
                // gives allow rather than loggedin, so her online state from the first run is
                // gone.
                LogIn(again, "alice", 1);
            }
        }

        [Fact]
        public void Authentication() {
            using (Client good = this.Connect()) {
                good.Send("<authentication>918302475</authentication>");
                Assert.Equal("<auth>success</auth>", good.Receive());
            }
            using (Client bad = this.Connect()) {
                // Any other code answers fail, and the server then closes the connection, which
                // Receive shows as null.
                bad.Send("<authentication>123</authentication>");
                Assert.Equal("<auth>fail</auth>", bad.Receive());
                Assert.Null(bad.Receive());
            }
        }

        [Fact]
        public void RegisterStoresANewNameOnly() {
            this.Register("alice").Dispose();
            using (Client taken = this.Connect()) {
                // A name that is already taken and a password containing quote characters both
                // answer failed, and each time the server closes the connection.
                taken.Send("<register>name=alice pass=other email=a@example.com</register>");
                Assert.Equal("<register>failed</register>", taken.Receive());
                Assert.Null(taken.Receive());
            }
            using (Client refused = this.Connect()) {
                refused.Send("<register>name=bob pass=\"x\" email=b@example.com</register>");
                Assert.Equal("<register>failed</register>", refused.Receive());
                Assert.Null(refused.Receive());
            }
        }

        [Fact]
        public void Login() {
            using (Client alice = this.Register("alice"))
            using (Client other = this.Connect()) {
                // Failed logins leave the connection open: a known name with a wrong password
                // gives wrongpass, an unknown name gives unavail, and a quoted name is not matched
                // to alice.
                other.Send("<login>name=alice pass=wrong</login>");
                Assert.Equal("<login>wrongpass</login>", other.Receive());
                other.Send("<login>name=nobody pass=secret</login>");
                Assert.Equal("<login>unavail</login>", other.Receive());
                other.Send("<login>name=\"alice\" pass=secret</login>");
                Assert.Equal("<login>unavail</login>", other.Receive());
                LogIn(alice, "alice", 1);
                // A connection that is not logged in still receives the start broadcast; once
                // alice is online, a second login as alice answers loggedin.
                Assert.Equal("<start>id=1</start>", other.Receive());
                other.Send("<login>name=alice pass=secret</login>");
                Assert.Equal("<login>loggedin</login>", other.Receive());
            }
        }

        [Fact]
        public void DataRelay() {
            using (Client stranger = this.Connect()) {
                // A connection that has not logged in gets not_connected instead of a relay.
                stranger.Send("<data>msgid=7 recipient=2 data=hello</data>");
                Assert.Equal("<result>not_connected</result>", stranger.Receive());
            }
            Client[] clients = this.LogInAliceAndBob();
            using (Client alice = clients[0])
            using (Client bob = clients[1]) {
                alice.Send("<data>msgid=7 recipient=2 data=hello there</data>");
                // The relay inserts sender= before recipient= and passes everything after data=
                // unchanged, spaces included.
                Assert.Equal("<data>msgid=7 sender=1 recipient=2 data=hello there</data>", bob.Receive());
                alice.Send("<data>msgid=9 recipient=2 data={x}</data>");
                Assert.Equal("<data>msgid=9 sender=1 recipient=2 data={x}</data>", bob.Receive());
                // Recipient 3 is not online; a recipient past the Int32 range answers the same
                // missing result.
                alice.Send("<data>msgid=8 recipient=3 data=hello</data>");
                Assert.Equal("<result>missing</result>", alice.Receive());
                alice.Send("<data>msgid=8 recipient=99999999999 data=hello</data>");
                Assert.Equal("<result>missing</result>", alice.Receive());
            }
        }

        [Fact]
        public void AckAndNack() {
            Client[] clients = this.LogInAliceAndBob();
            using (Client alice = clients[0])
            using (Client bob = clients[1]) {
                bob.Send("<result>ack recipient=1 data=7</result>");
                // The ack or nack reaches the recipient with sender= inserted after the keyword;
                // the data value is passed unchanged.
                Assert.Equal("<result>ack sender=2 recipient=1 data=7</result>", alice.Receive());
                bob.Send("<result>nack recipient=1 data=8</result>");
                Assert.Equal("<result>nack sender=2 recipient=1 data=8</result>", alice.Receive());
            }
        }

        [Fact]
        public void IdRequest() {
            using (Client alice = this.Register("alice")) {
                alice.Send("<id>request</id>");
                // Before login the id answer is 0; after login it is the user's own id.
                Assert.Equal("<id>0</id>", alice.Receive());
                LogIn(alice, "alice", 1);
                alice.Send("<id>request</id>");
                Assert.Equal("<id>1</id>", alice.Receive());
            }
        }

        [Fact]
        public void OnlineList() {
            using (Client alice = this.Register("alice"))
            using (Client bob = this.Register("bob")) {
                LogIn(alice, "alice", 1);
                Assert.Equal("<start>id=1</start>", bob.Receive());
                bob.Send("<character>retrieve_online_lite</character>");
                // A client that has not logged in gets no list: the server closes its connection.
                Assert.Null(bob.Receive());
                alice.Send("<character>retrieve_online_lite</character>");
                Assert.Equal("<character>retrieve_online_lite num=1</character>", alice.Receive());
                // A count line comes first, then one line per online user in pipe-separated
                // fields, starting with the id and the name.
                Assert.Equal("<character>1|alice|username|</character>", alice.Receive());
            }
        }

        [Fact]
        public void CloseRemovesTheUserFromOnlineUsers() {
            using (Client alice = this.Register("alice"))
            using (Client bob = this.Register("bob")) {
                LogIn(alice, "alice", 1);
                Assert.Equal("<start>id=1</start>", bob.Receive());
                alice.Send("<close></close>");
                // Close ends alice's own connection and sends close with her id to the others;
                // because she is no longer online, her name can then log in again from bob's
                // connection.
                Assert.Null(alice.Receive());
                Assert.Equal("<close>id=1</close>", bob.Receive());
                LogIn(bob, "alice", 1);
            }
        }

        [Fact]
        public void ResetOrBadUtf8EndsTheConnectionOnly() {
            Client[] clients = this.LogInAliceAndBob();
            using (Client alice = clients[0])
            using (Client bob = clients[1]) {
                alice.Send(Encoding.UTF8.GetBytes("<id>"));
                // The pause lets the partial line reach the server before the reset arrives.
                Thread.Sleep(500);
                alice.Reset();
                Assert.Equal("<close>id=1</close>", bob.Receive());
                // A byte that is invalid in UTF-8, followed by a newline, makes the server close
                // bob's connection.
                bob.Send(new byte[] { 0xFF, 10 });
                Assert.Null(bob.Receive());
            }
            // The server keeps running, and bob counts as offline, since a new connection gets
            // allow and not loggedin.
            using (Client again = this.Connect()) {
                LogIn(again, "bob", 2);
            }
        }
    }
}
