/*
 * A registry of clients shared by the accept loop, which calls Add and Sweep, and by client
 * threads, which call Find and the broadcast PostMessage. Every member holds syncRoot, and
 * broadcast and lookup call into clients that take their own locks while the list lock is held.
 */
using System;
using System.Collections.Generic;

namespace PeterO.NetServer {
    internal class OnlineClientList : IDisposable {
        private List<OnlineClient> clients;
        private object syncRoot;

        public OnlineClientList() {
            this.clients = new List<OnlineClient>();
            this.syncRoot = new object();
        }

        public void Add(OnlineClient client) {
            lock(this.syncRoot) {
                this.clients.Add(client);
            }
        }

        public void Sweep() {
            lock(this.syncRoot) {
                // The index steps back after RemoveAt, so the element shifted into slot i is
                // checked too.
                for(int i = 0;i < this.clients.Count;i++) {
                    if(this.clients[i].State == OnlineClientState.Closed) {
                        this.clients.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Queues the text to every listed client whatever its state, and always returns null.
        /// </summary>
        public OnlineClient PostMessage(string message, params object[] args) {
            lock(this.syncRoot) {
                foreach(OnlineClient client in this.clients) {
                    client.PostMessage(message, args);
                }
            }
            return null;
        }

        public void Dispose() {
            lock(this.syncRoot) {
                foreach(OnlineClient client in this.clients) {
                    client.Close();
                }
                this.clients.Clear();
            }
        }

        /// <summary>
        /// Returns the first listed client with that id. Since clients that are not logged in
        /// report 0, Find(0) returns the earliest such client.
        /// </summary>
        public OnlineClient Find(int id) {
            lock(this.syncRoot) {
                foreach(OnlineClient client in this.clients) {
                    if(client.ID == id) {
                        return client;
                    }
                }
            }
            return null;
        }
    }
}
