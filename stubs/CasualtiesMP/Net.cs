// Stand-in for the multiplayer mod: one process plays the host and its clients. What the host
// sends reaches the registered client handlers, what a client sends reaches the server handlers
// with its ScavPlayer, once the sending side's code has returned; the role flips for the time a
// handler runs.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    public readonly struct knetid : IEquatable<knetid>
    {
        public readonly ushort value;
        public knetid(ushort value) { this.value = value; }
        public static explicit operator ushort(knetid id) => id.value;
        public bool Equals(knetid other) => value == other.value;
        public override bool Equals(object obj) => obj is knetid other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(knetid a, knetid b) => a.value == b.value;
        public static bool operator !=(knetid a, knetid b) => a.value != b.value;
    }

    public enum NetmsgId : ushort { Named, PlayerBodyShoot, Client_PlayerBodyShoot_Relay, GunRack, GunEjectMag, GunToggleSafety, NewGO }

    public static class NetExtensions
    {
        public static void Put(this NetDataWriter writer, Vector2 value) { writer.Put(value.x); writer.Put(value.y); }
        public static void Get(this NetDataReader reader, ref Vector2 value) => value = new Vector2(reader.GetFloat(), reader.GetFloat());
        public static void Get(this NetDataReader reader, ref string value) => value = reader.GetString();
    }

    public class NetBody
    {
        public Body body;
    }

    public class ScavPlayer
    {
        public static readonly List<ScavPlayer> players = new List<ScavPlayer>();
        public static readonly Dictionary<Body, ScavPlayer> BodyToPlayerDict = new Dictionary<Body, ScavPlayer>();
        public knetid clientId;
        public string name;
        public NetBody netBody;
        // A player without this mod's handlers (a native client) gets no named messages.
        public bool modded = true;
        public readonly List<string> alerts = new List<string>();

        public bool TryGetNetBody(out NetBody body)
        {
            body = netBody != null && netBody.body != null ? netBody : null;
            return body != null;
        }

        public void Server_DoAlertSingle(ref string message)
        {
            alerts.Add(message);
            Debug.Log("[Together] Alert to " + name + ": " + message);
        }

        public static knetid GetClientIdFromBody(Body body) => BodyToPlayerDict.TryGetValue(body, out ScavPlayer player) ? player.clientId : default;

        public static bool TryGetPlayerAndNetBodyFromClientId(knetid id, out ScavPlayer player, out NetBody body)
        {
            player = players.FirstOrDefault(candidate => candidate.clientId == id);
            body = player?.netBody;
            return player != null && body != null;
        }

        public override string ToString() => name + " #" + clientId.value;
    }

    public static class ServerMain
    {
        public static ScavPlayer host;
        public static IEnumerable<knetid> AllClientIdsExceptHost => ScavPlayer.players.Where(player => player != host).Select(player => player.clientId).ToList();
        public static IEnumerable<knetid> GetListOfClientIdsExceptThisAndHost(knetid id) => AllClientIdsExceptHost.Where(other => other != id).ToList();
    }

    public static class Net
    {
        public static bool IsServer, IsClient, IsDedicated;
        // The client whose side of the session runs while the process acts as a client.
        public static ScavPlayer localClient;

        public static NetDataWriter CreateWriter(ref Enum id)
        {
            NetDataWriter writer = new NetDataWriter();
            writer.Put(Convert.ToUInt16(id));
            return writer;
        }

        public static void Server_SendToClients(ref DeliveryMethod method, ref NetDataWriter writer, ref IEnumerable<knetid> recipients) => Server_SendToClients(ref method, ref writer, recipients);

        public static void Server_SendToClients(ref DeliveryMethod method, ref NetDataWriter writer, IEnumerable<knetid> recipients)
        {
            if (!IsServer) return;
            byte[] data = writer.CopyData();
            foreach (knetid id in recipients.ToList())
            {
                ScavPlayer player = ScavPlayer.players.FirstOrDefault(candidate => candidate.clientId == id);
                if (player != null) Multiplayer.Send(() => Multiplayer.DeliverToClient(player, data));
            }
        }

        public static void Client_SendToServer(ref DeliveryMethod method, ref NetDataWriter writer)
        {
            if (!IsClient || localClient == null) return;
            ScavPlayer sender = localClient;
            byte[] data = writer.CopyData();
            Multiplayer.Send(() => Multiplayer.DeliverToServer(sender, data));
        }
    }

    public static class Multiplayer
    {
        private static readonly Dictionary<string, Action<NetDataReader>> clientHandlers = new Dictionary<string, Action<NetDataReader>>();
        private static readonly Dictionary<string, Action<ScavPlayer, NetDataReader>> serverHandlers = new Dictionary<string, Action<ScavPlayer, NetDataReader>>();
        private static bool patched;
        private static readonly Queue<Action> inFlight = new Queue<Action>();
        private static int running;

        public static NetDataWriter CreateNamedWriter(string name)
        {
            Enum id = NetmsgId.Named;
            NetDataWriter writer = Net.CreateWriter(ref id);
            writer.Put(name);
            return writer;
        }

        public static void RegisterClientHandler(string name, Action<NetDataReader> handler) => clientHandlers[name] = handler;
        public static void RegisterServerHandler(string name, Action<ScavPlayer, NetDataReader> handler) => serverHandlers[name] = handler;

        // Opens a session with the local body as the host's player.
        public static ScavPlayer StartHost(Body body)
        {
            if (!patched) new Harmony("CasualtiesMP").PatchAll(typeof(Multiplayer).Assembly);
            patched = true;
            Net.IsServer = true;
            Net.IsClient = false;
            ServerMain.host = AddPlayer(body, "host", true);
            return ServerMain.host;
        }

        public static ScavPlayer AddPlayer(Body body, string name, bool modded)
        {
            ScavPlayer player = new ScavPlayer { clientId = new knetid((ushort)ScavPlayer.players.Count), name = name, netBody = new NetBody { body = body }, modded = modded };
            ScavPlayer.players.Add(player);
            if (body != null) ScavPlayer.BodyToPlayerDict[body] = player;
            return player;
        }

        public static void Stop()
        {
            Net.IsServer = Net.IsClient = false;
            Net.localClient = null;
            ScavPlayer.players.Clear();
            ScavPlayer.BodyToPlayerDict.Clear();
            NetObjectRegistry.Clear();
            ServerMain.host = null;
            inFlight.Clear();
        }

        // Runs an action on the given client's side of the session.
        public static void AsClient(ScavPlayer player, Action action) => WithRole(false, player, action);

        private static void WithRole(bool server, ScavPlayer client, Action action)
        {
            bool wasServer = Net.IsServer, wasClient = Net.IsClient;
            ScavPlayer wasLocal = Net.localClient;
            Net.IsServer = server;
            Net.IsClient = !server;
            Net.localClient = client;
            running++;
            try { action(); }
            finally
            {
                Net.IsServer = wasServer;
                Net.IsClient = wasClient;
                Net.localClient = wasLocal;
                running--;
            }
            Flush();
        }

        internal static void Send(Action delivery)
        {
            inFlight.Enqueue(delivery);
            Flush();
        }

        private static void Flush()
        {
            while (running == 0 && inFlight.Count > 0) inFlight.Dequeue()();
        }

        internal static void DeliverToClient(ScavPlayer player, byte[] data)
        {
            NetDataReader reader = new NetDataReader(data);
            NetmsgId id = (NetmsgId)reader.GetUShort();
            if (id == NetmsgId.Named)
            {
                string name = reader.GetString();
                if (player.modded && clientHandlers.TryGetValue(name, out Action<NetDataReader> handler)) WithRole(false, player, () => handler(reader));
            }
            else if (id == NetmsgId.Client_PlayerBodyShoot_Relay && !player.modded)
                WithRole(false, player, () => GunScript_Fire_MultiplayerPatch.PlayRelayedShot(reader));
            else if (id == NetmsgId.Client_PlayerBodyShoot_Relay)
                WithRole(false, player, () => GunScript_Fire_MultiplayerPatch.Client_PlayerBodyShoot_Relay(ServerMain.host?.clientId ?? default, reader));
            else if (id == NetmsgId.NewGO)
                WithRole(false, player, () => NetObjectRegistry.ReceiveNewGO(reader));
        }

        internal static void DeliverToServer(ScavPlayer player, byte[] data)
        {
            NetDataReader reader = new NetDataReader(data);
            NetmsgId id = (NetmsgId)reader.GetUShort();
            Action handle = id switch
            {
                NetmsgId.Named => () =>
                {
                    string name = reader.GetString();
                    if (serverHandlers.TryGetValue(name, out Action<ScavPlayer, NetDataReader> handler)) handler(player, reader);
                },
                NetmsgId.PlayerBodyShoot => () => GunScript_Fire_MultiplayerPatch.ServerReceiver__PlayerBodyShoot(player.clientId, reader),
                NetmsgId.GunRack => () => CombatStuff.ServerReceiver__GunRack(player.clientId, reader),
                NetmsgId.GunEjectMag => () => CombatStuff.ServerReceiver__GunEjectMag(player.clientId, reader),
                NetmsgId.GunToggleSafety => () => CombatStuff.ServerReceiver__GunToggleSafety(player.clientId, reader),
                _ => null
            };
            if (handle != null) WithRole(true, null, handle);
        }
    }
}
