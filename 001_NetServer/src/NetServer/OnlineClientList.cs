/*
 * Holds every accepted client and is shared by the accept loop and all client threads: the accept
 * loop adds clients and sweeps out closed ones, client threads broadcast and look up recipients,
 * and Dispose closes them all. Every member works under syncRoot.
 */
using System;
using System.Collections.Generic;
namespace NetServer
{
	class OnlineClientList : IDisposable
	{
		List<OnlineClient> clients;
		object syncRoot;
		public OnlineClientList()
		{
			clients = new List<OnlineClient>();
			syncRoot = new object();
		}
		public void Add(OnlineClient client)
		{
			lock(syncRoot)
			{
				clients.Add(client);
			}
		}
		/// <summary>
		/// After each removal the index steps back, so the element that shifted into slot i is
		/// checked as well.
		/// </summary>
		public void Sweep()
		{
			lock(syncRoot)
			{
				for(int i = 0; i < clients.Count; ++i)
				{
					if(clients[i].State == OnlineClientState.Closed)
					{
						clients.RemoveAt(i);
						i--;
					}
				}
			}
		}
		/// <summary>
		/// Queues the same line on every listed client, including the caller and clients not logged
		/// in, and returns null.
		/// </summary>
		public OnlineClient PostMessage(string message, params object[] args)
		{
			lock(syncRoot)
			{
				foreach(OnlineClient client in clients)
				{
					client.PostMessage(message, args);
				}
			}
			return null;
		}
		public void Dispose()
		{
			lock(syncRoot)
			{
				foreach(OnlineClient client in clients)
				{
					client.Close();
				}
				clients.Clear();
			}
		}
		/// <summary>
		/// Reads each client's ID under that client's own lock while holding the list lock. Clients
		/// not logged in have ID 0.
		/// </summary>
		public OnlineClient Find(int id)
		{
			lock(syncRoot)
			{
				foreach(OnlineClient client in clients)
				{
					if(client.ID == id)
						return client;
				}
			}
			return null;
		}
	}
}
