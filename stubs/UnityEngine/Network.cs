// Stand-in for the game engine's networking (the engine cannot be had here). Alone, a server runs
// its RPCs locally and keeps the buffered ones; with peers, the server listens on the loopback
// port it was given and clients reach it over TCP. The server relays between clients, replays
// its buffer to a peer that joins and sends each owner's observed bodies to the others. The
// connection tester and the master server are outside services: plain local stand-ins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public enum RPCMode { Server, Others, All, OthersBuffered, AllBuffered }
	public enum NetworkPeerType { Disconnected, Server, Client, Connecting }
	public enum NetworkConnectionError { NoError, ConnectionFailed, CreateSocketOrThreadFailure, EmptyConnectTarget }
	public enum NetworkDisconnection { LostConnection, Disconnected }
	public enum ConnectionTesterStatus
	{
		Error, Undetermined, PublicIPIsConnectable, PublicIPPortBlocked, PublicIPNoServerStarted,
		LimitedNATPunchthroughPortRestricted, LimitedNATPunchthroughSymmetric, NATpunchthroughFullCone, NATpunchthroughAddressRestricted,
	}

	public struct NetworkPlayer
	{
		internal int index;
		internal NetworkPlayer(int index) { this.index = index; }
		public static bool operator ==(NetworkPlayer a, NetworkPlayer b) => a.index == b.index;
		public static bool operator !=(NetworkPlayer a, NetworkPlayer b) => a.index != b.index;
		public override bool Equals(object o) => o is NetworkPlayer p && p.index == index;
		public override int GetHashCode() => index;
		public override string ToString() => index.ToString();
	}

	public struct NetworkViewID
	{
		internal int id;
		internal NetworkViewID(int id) { this.id = id; }
	}

	public class NetworkView : Behaviour
	{
		public NetworkViewID viewID;
		public NetworkPlayer owner;
		public int group;
		public Component observed;
		public bool isMine => owner == Network.player;

		public void RPC(string name, RPCMode mode, params object[] args) => Network.Send(this, name, (int)mode, -1, args);
		public void RPC(string name, NetworkPlayer target, params object[] args) => Network.Send(this, name, -1, target.index, args);
	}

	public static class MasterServer
	{
		public static bool dedicatedServer;
		internal static string registered;
		public static void RegisterHost(string gameType, string gameName, string comment) => registered = $"{gameType}/{gameName}/{comment}";
		public static void UnregisterHost() => registered = null;
	}

	public static class Network
	{
		// One message between peers: an RPC, an instantiation, a body's state, a player's objects
		// to destroy, the server's welcome or a goodbye.
		internal class Message
		{
			public char kind;
			public int sender, view, mode, target, group, prefix;
			public string name = "";
			public object[] args = new object[0];
		}

		class Peer
		{
			public TcpClient tcp;
			public BinaryWriter writer;
			public NetworkPlayer player;
		}

		static TcpListener listener;
		static readonly List<Peer> peers = new List<Peer>();
		static readonly ConcurrentQueue<(Peer, Message)> incoming = new ConcurrentQueue<(Peer, Message)>();
		internal static readonly List<Message> buffer = new List<Message>();
		static readonly HashSet<int> sendingDisabled = new HashSet<int>();
		static int nextPlayer, nextView, levelPrefix, testPolls, maxConnections;
		static float lastSync;
		internal static int sceneViews;

		public static NetworkPeerType peerType { get; private set; }
		public static bool isServer => peerType == NetworkPeerType.Server;
		public static bool isClient => peerType == NetworkPeerType.Client;
		public static NetworkPlayer player { get; private set; }
		public static NetworkPlayer[] connections { get { lock (peers) return peers.Where(p => p.player.index > 0 || !isServer).Select(p => p.player).ToArray(); } }
		/// <summary>
		/// This is plain local game time. Unity's Network.time is kept in step with the server's
		/// clock on every peer, so in this stub the value can differ between peers.
		/// </summary>
		public static double time => Time.time;
		public static bool isMessageQueueRunning { get; set; } = true;

		internal static void Reset()
		{
			Close();
			incoming.Clear();
			sendingDisabled.Clear();
			isMessageQueueRunning = true;
			nextView = testPolls = 0;
			MasterServer.registered = null;
		}

		/// <summary>Polled until done: what this machine can tell without the engine maker's tester service.</summary>
		public static ConnectionTesterStatus TestConnection()
		{
			if (testPolls++ == 0) return ConnectionTesterStatus.Undetermined;
			// The result rests only on this machine's own IPv4 addresses. Any address outside the
			// private, loopback and link-local ranges gives PublicIPIsConnectable; otherwise the
			// result is Error, where Unity's tester would report one of the NAT kinds.
			bool publicAddress = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address.GetAddressBytes()).Any(b => b.Length == 4 && b[0] != 127 && b[0] != 10 && !(b[0] == 172 && b[1] >= 16 && b[1] < 32) && !(b[0] == 192 && b[1] == 168) && !(b[0] == 169 && b[1] == 254));
			return publicAddress ? ConnectionTesterStatus.PublicIPIsConnectable : ConnectionTesterStatus.Error;
		}
		public static ConnectionTesterStatus TestConnectionNAT() => TestConnection();

		public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
		{
			try
			{
				// useNat is ignored, so no NAT punchthrough is attempted.
				listener = new TcpListener(IPAddress.Loopback, listenPort);
				listener.Start();
			}
			catch (SocketException e)
			{
				Debug.Log("Network: cannot listen on port " + listenPort + ": " + e.Message);
				listener = null;
				return NetworkConnectionError.CreateSocketOrThreadFailure;
			}
			peerType = NetworkPeerType.Server;
			player = new NetworkPlayer(0);
			nextPlayer = 1;
			maxConnections = connections;
			buffer.Clear();
			TcpListener l = listener;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient tcp = l.AcceptTcpClient();
						var peer = new Peer { tcp = tcp, writer = new BinaryWriter(tcp.GetStream()), player = new NetworkPlayer(-1) };
						incoming.Enqueue((peer, new Message { kind = 'J' }));
						new Thread(() => Read(peer)) { IsBackground = true }.Start();
					}
				}
				catch (Exception) {}
			}) { IsBackground = true }.Start();
			return NetworkConnectionError.NoError;
		}

		public static NetworkConnectionError Connect(string host, int port)
		{
			if (string.IsNullOrWhiteSpace(host)) return NetworkConnectionError.EmptyConnectTarget;
			peerType = NetworkPeerType.Connecting;
			new Thread(() =>
			{
				var peer = new Peer { tcp = new TcpClient(), player = new NetworkPlayer(0) };
				try
				{
					peer.tcp.Connect(host, port);
					peer.writer = new BinaryWriter(peer.tcp.GetStream());
				}
				catch (Exception)
				{
					incoming.Enqueue((null, new Message { kind = 'F' }));
					return;
				}
				lock (peers) peers.Add(peer);
				Read(peer);
			}) { IsBackground = true }.Start();
			return NetworkConnectionError.NoError;
		}

		public static void Disconnect()
		{
			bool wasClient = isClient;
			Close();
			// Only a client hears OnDisconnectedFromServer here; Unity also sends it on the server
			// when the server disconnects.
			if (wasClient) Host.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.Disconnected);
		}

		static void Close()
		{
			lock (peers)
			{
				foreach (Peer p in peers) { Write(p, new Message { kind = 'B' }); p.tcp.Close(); }
				peers.Clear();
			}
			listener?.Stop();
			listener = null;
			buffer.Clear();
			levelPrefix = 0;
			peerType = NetworkPeerType.Disconnected;
			player = new NetworkPlayer(0);
		}

		public static void SetSendingEnabled(int group, bool enabled) { if (enabled) sendingDisabled.Remove(group); else sendingDisabled.Add(group); }
		public static void SetLevelPrefix(int prefix) => levelPrefix = prefix;
		public static void RemoveRPCs(NetworkPlayer player, int group) => buffer.RemoveAll(m => m.sender == player.index && m.group == group);
		public static void RemoveRPCsInGroup(int group) => buffer.RemoveAll(m => m.group == group);

		public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group)
		{
			var m = new Message { kind = 'I', sender = player.index, view = (player.index + 1) * 100000 + ++nextView, group = group, name = prefab.name, args = new object[] { position, rotation } };
			GameObject made = Make(m);
			Post(m, true, true);
			return made;
		}

		static GameObject Make(Message m)
		{
			if (!Host.prefabs.TryGetValue(m.name, out GameObject prefab)) { Debug.Log("Network: no prefab " + m.name); return null; }
			return (GameObject)Object.Instantiate(prefab, (Vector3)m.args[0], (Quaternion)m.args[1], go =>
			{
				int n = 0;
				foreach (NetworkView v in go.GetComponentsInChildren<NetworkView>())
				{
					v.viewID = new NetworkViewID(m.view + n++);
					v.owner = new NetworkPlayer(m.sender);
					v.group = m.group;
				}
			});
		}

		public static void DestroyPlayerObjects(NetworkPlayer owner)
		{
			DestroyOwned(owner.index);
			Post(new Message { kind = 'D', sender = owner.index }, true, false);
		}

		static void DestroyOwned(int owner)
		{
			foreach (NetworkView v in Views().Where(v => v.owner.index == owner).ToList()) Object.Destroy(v.gameObject);
		}

		static IEnumerable<NetworkView> Views() => Host.SceneObjects().SelectMany(g => g.components.OfType<NetworkView>()).Where(v => v);

		internal static void Send(NetworkView view, string name, int mode, int target, object[] args)
		{
			if (peerType == NetworkPeerType.Disconnected || peerType == NetworkPeerType.Connecting)
			{
				Debug.Log("Can't send RPC function since no connection was started.");
				return;
			}
			var m = new Message { kind = 'R', sender = player.index, view = view.viewID.id, name = name, mode = mode, target = target, group = view.group, prefix = levelPrefix, args = args };
			bool local = mode == (int)RPCMode.All || mode == (int)RPCMode.AllBuffered || mode == (int)RPCMode.Server && isServer || mode < 0 && target == player.index;
			// Sent before it runs here, so what the call changes reaches only later messages.
			if (!sendingDisabled.Contains(view.group) && !(local && mode < 0))
				Post(m, mode != (int)RPCMode.Server && mode >= 0, mode >= (int)RPCMode.OthersBuffered);
			if (local) Call(view, m);
		}

		// A client hands everything to the server, which sends it on.
		static void Post(Message m, bool toAll, bool buffered)
		{
			if (isServer) Relay(m, null, toAll, buffered);
			else lock (peers) foreach (Peer p in peers) Write(p, m);
		}

		// Server: sends a message on to the clients it is for, and keeps it if buffered.
		static void Relay(Message m, Peer from, bool toAll, bool buffered)
		{
			if (isServer && buffered) buffer.Add(m);
			lock (peers)
				foreach (Peer p in peers)
					if (p != from && p.player.index > 0 && (toAll || m.mode < 0 && m.target == p.player.index))
						Write(p, m);
		}

		static void Call(NetworkView view, Message m)
		{
			foreach (MonoBehaviour b in view.gameObject.components.OfType<MonoBehaviour>().ToList())
			{
				MethodInfo method = Host.Method(b.GetType(), m.name);
				if (method != null && method.IsDefined(typeof(RPC)))
					try { method.Invoke(b, m.args); } catch (Exception e) { Host.Error(e); }
			}
		}

		/// <summary>At the start of each frame: what the peers sent, while the queue runs.</summary>
		internal static void Poll()
		{
			while (isMessageQueueRunning && incoming.TryDequeue(out var item)) Handle(item.Item1, item.Item2);
		}

		static void Handle(Peer from, Message m)
		{
			switch (m.kind)
			{
				case 'J':
					if (!isServer || connections.Length >= maxConnections)
					{
						// A full server refuses with a plain 'F', which the client reports as
						// ConnectionFailed; Unity reports TooManyConnectedPlayers in that case.
						Write(from, new Message { kind = 'F' });
						from.tcp.Close();
						return;
					}
					from.player = new NetworkPlayer(nextPlayer++);
					lock (peers) peers.Add(from);
					Write(from, new Message { kind = 'W', target = from.player.index });
					foreach (Message b in buffer.ToList()) Write(from, b);
					Host.Broadcast("OnPlayerConnected", from.player);
					break;
				case 'W':
					player = new NetworkPlayer(m.target);
					peerType = NetworkPeerType.Client;
					Host.Broadcast("OnConnectedToServer");
					break;
				case 'F':
					peerType = NetworkPeerType.Disconnected;
					Host.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed);
					break;
				case 'B':
				case 'L':
					bool known;
					lock (peers) known = peers.Remove(from);
					if (!known) return;
					from.tcp.Close();
					if (isServer) Host.Broadcast("OnPlayerDisconnected", from.player);
					else if (isClient)
					{
						Close();
						Host.Broadcast("OnDisconnectedFromServer", m.kind == 'B' ? NetworkDisconnection.Disconnected : NetworkDisconnection.LostConnection);
					}
					break;
				case 'R':
					if (m.prefix != levelPrefix) return;
					NetworkView view = Views().FirstOrDefault(v => v.viewID.id == m.view);
					bool mine = m.mode < 0 ? m.target == player.index : m.mode != (int)RPCMode.Server || isServer;
					if (view && mine) Call(view, m);
					else if (!view && mine) Debug.Log($"Network: no view {m.view} for {m.name}");
					if (isServer) Relay(m, from, m.mode != (int)RPCMode.Server && m.mode >= 0, m.mode >= (int)RPCMode.OthersBuffered);
					break;
				case 'I':
					Make(m);
					if (isServer) Relay(m, from, true, true);
					break;
				case 'S':
					NetworkView body = Views().FirstOrDefault(v => v.viewID.id == m.view);
					if (body && body.observed is Rigidbody rb)
					{
						rb.transform.position = (Vector3)m.args[0];
						rb.transform.rotation = (Quaternion)m.args[1];
						rb.velocity = (Vector3)m.args[2];
					}
					if (isServer) Relay(m, from, true, false);
					break;
				case 'D':
					DestroyOwned(m.sender);
					break;
			}
		}

		/// <summary>At the end of each frame: the owner's observed bodies, 15 times a second.</summary>
		internal static void Flush()
		{
			if (peerType != NetworkPeerType.Server && peerType != NetworkPeerType.Client || Time.time - lastSync < 1 / 15f) return;
			lastSync = Time.time;
			// Only Rigidbody observed components are synced. Unity also syncs observed Transforms
			// and Animations and calls OnSerializeNetworkView on observed scripts, and none of
			// that happens here.
			foreach (NetworkView v in Views().Where(v => v.isMine && v.observed is Rigidbody && !sendingDisabled.Contains(v.group)).ToList())
			{
				var m = new Message { kind = 'S', view = v.viewID.id, args = new object[] { v.transform.position, v.transform.rotation, ((Rigidbody)v.observed).velocity } };
				Post(m, true, false);
			}
		}

		static void Read(Peer peer)
		{
			var reader = new BinaryReader(peer.tcp.GetStream());
			try
			{
				while (true)
				{
					var m = new Message { kind = reader.ReadChar(), sender = reader.ReadInt32(), view = reader.ReadInt32(), mode = reader.ReadInt32(), target = reader.ReadInt32(), group = reader.ReadInt32(), prefix = reader.ReadInt32(), name = reader.ReadString() };
					m.args = new object[reader.ReadInt32()];
					for (int i = 0; i < m.args.Length; i++) m.args[i] = ReadValue(reader);
					incoming.Enqueue((peer, m));
					if (m.kind == 'B') return;
				}
			}
			catch (Exception) { incoming.Enqueue((peer, new Message { kind = 'L' })); }
		}

		static void Write(Peer peer, Message m)
		{
			try
			{
				lock (peer)
				{
					BinaryWriter w = peer.writer;
					w.Write(m.kind); w.Write(m.sender); w.Write(m.view); w.Write(m.mode); w.Write(m.target); w.Write(m.group); w.Write(m.prefix); w.Write(m.name);
					w.Write(m.args.Length);
					foreach (object a in m.args) WriteValue(w, a);
					w.Flush();
				}
			}
			catch (Exception) {}
		}

		static void WriteValue(BinaryWriter w, object a)
		{
			switch (a)
			{
				case int i: w.Write('i'); w.Write(i); break;
				case float f: w.Write('f'); w.Write(f); break;
				case string s: w.Write('s'); w.Write(s); break;
				case NetworkPlayer p: w.Write('p'); w.Write(p.index); break;
				case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
				case Quaternion q: w.Write('q'); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
				// NetworkViewID, which Unity accepts as an RPC argument, has no encoding here and
				// throws.
				default: throw new ArgumentException("RPC argument of type " + a?.GetType());
			}
		}

		static object ReadValue(BinaryReader r)
		{
			switch (r.ReadChar())
			{
				case 'i': return r.ReadInt32();
				case 'f': return r.ReadSingle();
				case 's': return r.ReadString();
				case 'p': return new NetworkPlayer(r.ReadInt32());
				case 'v': return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
				default: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			}
		}
	}
}
