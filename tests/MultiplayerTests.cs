/*
 * Xunit checks of the multiplayer paths over a loopback session, where the player is the host and
 * the clients are other bodies in the same world. Session wraps each test in a started and stopped
 * host; Join adds a modded or native client; SendAs and Multiplayer.AsClient run code as that
 * client, so its gun and magazine actions become requests the host checks and applies. Sent
 * captures what the host broadcasts under a message name, Of narrows those payloads to one item,
 * and Read replays a payload through a client reader. Together they check that every writer and
 * reader agree byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CUCoreLib.Registries;
using GunMinigame;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json.Linq;
using Together;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace NewFirearms.Tests;

/// <summary>
/// Sessions on the multiplayer stand-in's loopback: the player hosts, clients are other bodies in
/// the same world.
/// </summary>
public class MultiplayerTests
{
    /// <summary>
    /// A reset host per test, so sessions, players and registrations from other tests are gone.
    /// </summary>
    public MultiplayerTests() => Host.Reset();

    private static void Session(Action test)
    {
        // Stop runs in finally, so a failing assertion does not leave a session open for the next
        // test.
        Multiplayer.StartHost(Host.Player);
        try { test(); }
        finally { Multiplayer.Stop(); }
    }

    private static ScavPlayer Join(bool modded = true)
    {
        // The client body stands at x = -2 facing left, within reach of items spawned at the
        // origin, while items at x = 60 are out of reach.
        Body body = Body.CreateBody(new Vector2(-2f, 0f));
        body.isRight = false;
        EngineLoop.RunFrame();
        return Multiplayer.AddPlayer(body, modded ? "client" : "native", modded);
    }

    private static T Give<T>(ScavPlayer player, string id) where T : Component
    {
        // The item is spawned on the client's body and picked up into slot 0, so the client holds
        // it.
        T item = Host.Spawn<T>(id, player.netBody.body.transform.position);
        player.netBody.body.PickUpItem(item.GetComponent<Item>(), 0);
        return item;
    }

    private static ushort SyncId(Component item) => (ushort)item.GetComponent<SyncInfoGameObjectTracker>().syncId;

    /// <summary>
    /// Builds a writer for a vanilla message id, as a native client would send it.
    /// </summary>
    private static NetDataWriter Native(NetmsgId id)
    {
        Enum message = id;
        return Net.CreateWriter(ref message);
    }

    private static void SendAs(ScavPlayer player, NetDataWriter writer, Action<NetDataWriter> fields = null) => Multiplayer.AsClient(player, () =>
    {
        fields?.Invoke(writer);
        DeliveryMethod method = DeliveryMethod.ReliableOrdered;
        Net.Client_SendToServer(ref method, ref writer);
    });

    /// <summary>
    /// The payloads the host sends under the name while the action runs, kept from the reader;
    /// then the plug-in registers its handlers again.
    /// </summary>
    private static List<byte[]> Sent(string message, Action action)
    {
        List<byte[]> sent = new();
        // This handler replaces the plug-in's own for the name while the action runs. The finally
        // block re-registers all plug-in handlers through the private RegisterNetworkHandlers, so
        // later code gets normal handling again even if the action throws.
        Multiplayer.RegisterClientHandler(message, payload => sent.Add(payload.GetRemainingBytes()));
        try { action(); }
        finally { typeof(Plugin).GetMethod("RegisterNetworkHandlers", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        return sent;
    }

    /// <summary>
    /// Counts the explosive projectiles still alive in the scene.
    /// </summary>
    private static int Flying() => Object.FindObjectsOfType<ExplosiveProjectile>().Length;

    /// <summary>
    /// Payloads begin with the item's sync id as a 2-byte value. A payload starting 0x0005 belongs
    /// to the item whose sync id is 5.
    /// </summary>
    private static List<byte[]> Of(List<byte[]> sent, Component item) => sent.Where(payload => BitConverter.ToUInt16(payload) == SyncId(item)).ToList();

    /// <summary>
    /// Hands the payload to the reader on the client's side; returns the bytes it left unread.
    /// </summary>
    private static int Read(ScavPlayer client, Action<NetDataReader> reader, byte[] payload)
    {
        NetDataReader data = new NetDataReader(payload);
        Multiplayer.AsClient(client, () => reader(data));
        // Zero means the reader consumed exactly what the writer laid out, and a non-zero count
        // means it stopped early.
        return data.AvailableBytes;
    }

    [Fact]
    public void ClientActionsAreRequestsTheHostApplies()
    {
        Session(() =>
        {
            ScavPlayer client = Join();
            Body body = client.netBody.body;
            void As(Action action) => Multiplayer.AsClient(client, action);
            RshGun gun = Give<RshGun>(client, "nf.m1911");
            RshMag mag = Host.Spawn<RshMag>("smallmagazine");
            mag.Fill(0, 3);
            Item round = Host.Spawn<Item>("9mmround");
            // Each call runs as the client and so goes to the host as a request. The assertions
            // check the host applied it: 3 rounds plus the dragged one makes 4.
            As(() => mag.DragOnto(round));
            Assert.Equal(4, mag.TotalRounds());
            As(() => gun.DragOnto(mag.it));
            Assert.Equal("smallmagazine", gun.mag);
            As(() => gun.Rack(true, body));
            As(() => gun.Rack(true, body));
            As(() => gun.ToggleFireMode());
            // Two racks and one fire-mode switch leave the gun unracked, with ammo index 0
            // chambered, in semi-auto.
            Assert.Equal((false, (sbyte)0, FireModes.SemiAuto), (gun.racked, gun.rounds[0], gun.fireMode));
            As(() => gun.Shoot(body));
            Assert.Equal(3, gun.rounds.Count(slot => slot >= 0));
            gun.rounds[0] = RshGun.Jammed;
            As(() => gun.ClearJam());
            Assert.Equal(0, gun.rounds[0]);
            As(() => gun.RemoveMag(body));
            RshMag dropped = body.GetItem(1).GetComponent<RshMag>();
            // Removing the magazine puts it into slot 1, holding the 1 round left after the shot
            // and the rechambering.
            Assert.Equal((true, 1), (string.IsNullOrEmpty(gun.mag), dropped.TotalRounds()));
            As(() => dropped.OnInventoryUse(body));
            Assert.Equal(0, dropped.TotalRounds());

            RshGun volt = Host.Spawn<RshGun>("nf.zvolt");
            As(() => volt.ToggleFlashlight());
            Assert.True(volt.FlashlightEnabled);
            RshGun pump = Host.Spawn<RshGun>("nf.zcopy");
            // Toggling the laser as the client leads to exactly one gun sync for that gun during
            // the frame.
            Assert.Single(Of(Sent(RshGun.SyncMessageId, () => As(() =>
            {
                pump.GetComponent<LaserPointer>().Toggle();
                EngineLoop.RunFrame();
            })), pump));
            Assert.True(pump.laserEnabled);
            // No request was refused, so the client got no alert.
            Assert.Empty(client.alerts);
        });
    }

    [Fact]
    public void RefusedRequestsAlertTheSenderAlone()
    {
        Session(() =>
        {
            // The ghost player has no body, which exercises the no-body refusals.
            ScavPlayer client = Join(), other = Join(), ghost = Multiplayer.AddPlayer(null, "ghost", true);
            RshGun gun = Give<RshGun>(client, "nf.m1911");
            RshGun far = Host.Spawn<RshGun>("nf.m1911", new Vector2(60f, 0f));
            RshMag mag = Host.Spawn<RshMag>("smallmagazine");
            RshMag farMag = Host.Spawn<RshMag>("smallmagazine", new Vector2(60f, 0f));
            Item round = Host.Spawn<Item>("9mmround");
            Item farRound = Host.Spawn<Item>("9mmround", new Vector2(60f, 0f));
            // Writes the item sync id and action byte, adds any extra fields, and checks the
            // sender's last alert text. 999 is used as a sync id no object has.
            void Refused(ScavPlayer player, string message, ushort item, byte action, string alert, Action<NetDataWriter> more = null)
            {
                NetDataWriter writer = Multiplayer.CreateNamedWriter(message);
                writer.Put(item);
                writer.Put(action);
                SendAs(player, writer, more);
                Assert.Equal(alert, player.alerts.LastOrDefault());
            }
            string gunAction = RshGun.ActionMessageId, magAction = RshMag.ActionMessageId;
            Refused(client, gunAction, SyncId(gun), 10, "Unknown gun action.");
            Refused(client, gunAction, 999, 1, "Could not rack: the gun is not known to the host.");
            Refused(client, gunAction, SyncId(round), 4, "Could not switch the fire mode: that item is not a gun.");
            Refused(ghost, gunAction, SyncId(gun), 6, "Could not clear the jam: you have no body.");
            Refused(client, gunAction, SyncId(far), 4, "Could not switch the fire mode: the gun is out of reach.");
            Refused(client, gunAction, SyncId(gun), 2, "Could not load: the item is not known to the host.", writer => writer.Put((ushort)999));
            Refused(client, gunAction, SyncId(gun), 2, "Could not load: the item is out of reach.", writer => writer.Put(SyncId(farRound)));
            // A shot whose position holds NaN is refused before it is applied.
            Refused(client, gunAction, SyncId(gun), 0, "Shot refused: invalid position.", writer => { writer.Put(float.NaN); writer.Put(0f); });
            Refused(client, magAction, SyncId(mag), 3, "Unknown magazine action.");
            Refused(client, magAction, 999, 0, "Could not take a round out: the magazine is not known to the host.");
            Refused(client, magAction, SyncId(gun), 1, "Could not load a round: that item is not a magazine.");
            Refused(ghost, magAction, SyncId(mag), 0, "Could not take a round out: you have no body.");
            Refused(client, magAction, SyncId(farMag), 0, "Could not take a round out: the magazine is out of reach.");
            Refused(client, magAction, SyncId(mag), 1, "Could not load: the item is not known to the host.", writer => writer.Put((ushort)999));
            Refused(client, magAction, SyncId(mag), 1, "Could not load: the item is out of reach.", writer => writer.Put(SyncId(farRound)));
            // Refusals are reported only to the player who sent the request.
            Assert.Empty(other.alerts);

            int alerts = client.alerts.Count;
            // With strict sync off, the out-of-reach fire-mode request is applied with no alert.
            // The finally block turns strict sync back on for later checks.
            Plugin.sett.strictSync = false;
            try { Multiplayer.AsClient(client, () => far.ToggleFireMode()); }
            finally { Plugin.sett.strictSync = true; }
            Assert.Equal((alerts, FireModes.SemiAuto), (client.alerts.Count, far.fireMode));
        });
    }

    [Fact]
    public void HostStateShotsAndProjectilesReachTheClients()
    {
        Session(() =>
        {
            Join();
            Locale.LoadLanguage();
            // In a session the run-setting description is replaced by its multiplayer text.
            Assert.Equal(ModLocale.Get("runsetnewfirearms.gundmgmultdsc.mp"), Locale.currentLang.other["runsetnewfirearms.gundmgmultdsc"]);
            RshGun volt = GunTests.Ready("nf.zvolt", FireModes.SemiAuto, magazine: null);
            RshMag pack = Host.Spawn<RshMag>("nf.zpack");
            Sound.played.Clear();
            pack.DragOnto(Host.Spawn<Item>("nf.zcell"));
            // A single cell loaded into the pack logs two load sounds.
            Assert.Equal(new[] { "gunloadshell", "gunloadshell" }, Sound.played);
            volt.DragOnto(pack.it);
            int projectiles = Flying();
            volt.Shoot(Host.Player);
            // One shot of the volt gun puts two projectiles in flight, and both are gone within
            // 600 frames.
            Assert.Equal(projectiles + 2, Flying());
            Assert.True(EngineLoop.RunUntil(() => Flying() == projectiles, 600));

            RshGun gun = GunTests.Ready("nf.m1911", FireModes.SemiAuto);
            RshMag loose = Host.Spawn<RshMag>("nf.mp5mag");
            List<byte[]> magSyncs = null;
            // The two captures are nested so both message names are recorded over the same 60
            // frames. The held gun and the loose magazine each get 2 or 3 periodic syncs.
            List<byte[]> gunSyncs = Sent(RshGun.SyncMessageId,
                () => magSyncs = Sent(RshMag.SyncMessageId, () => EngineLoop.RunFrames(60)));
            Assert.InRange(Of(gunSyncs, gun).Count, 2, 3);
            Assert.InRange(Of(magSyncs, loose).Count, 2, 3);

            Sound.played.Clear();
            gun.Shoot(Host.Player);
            // In a session one shot logs the shot sound twice and shows the ejection visual.
            Assert.Equal(2, Sound.played.Count(name => name == "gunrifleshot"));
            Assert.NotNull(GameObject.Find("EjectionVisual"));
        });
        Locale.LoadLanguage();
    }

    [Fact]
    public void EachWriterLaysOutWhatItsReaderReads()
    {
        Session(() =>
        {
            ScavPlayer client = Join();
            RshGun volt = GunTests.Ready("nf.zvolt", FireModes.SemiAuto, magazine: null);
            RshMag pack = Host.Spawn<RshMag>("nf.zpack");
            // The second cell has no id. After the state is written the pack is emptied, so the
            // read has to restore it.
            pack.batteries = new() { new BatteryCell { id = "nf.zcell", charge = 1.5f }, new BatteryCell { charge = 0.5f } };
            byte[] packState = Sent(RshMag.SyncMessageId, () => pack.SyncIfHost(1)).Single();
            pack.batteries = new();
            Sound.played.Clear();
            Assert.Equal(0, Read(client, MagazineNetwork.ClientSync, packState));
            // The read leaves one cell, with id nf.zcell and charge 1, and a pack condition of
            // 0.5.
            Assert.Equal(("nf.zcell", 1f, 0.5f), (pack.batteries.Single().id, pack.batteries[0].charge, pack.it.condition));
            Assert.Equal(new[] { "gunloadshell" }, Sound.played);

            volt.DragOnto(pack.it);
            Item anchor = Host.Spawn<Item>("9mmround", new Vector2(4f, 0f));
            volt.ToggleFlashlight();
            volt.ApplyTetherState(true, new Vector2(4.5f, 0.5f), anchor.transform);
            volt.ApplyJamState(0, 7, 1);
            volt.ChamberSpentAmmo = 0;
            byte[] state = Sent(RshGun.SyncMessageId, () => volt.SyncIfHost(7)).Single();
            (volt.fireMode, volt.mag, volt.magazineBatteries, volt.FlashlightEnabled, volt.ChamberSpentAmmo) = (FireModes.Safe, "", new(), false, -1);
            volt.ApplyTetherState(false, Vector2.zero);
            volt.ApplyJamState(0, 0, -1);
            Sound.played.Clear();
            Assert.Equal(0, Read(client, GunNetwork.ClientSync, state));
            volt.GetJamState(out _, out ushort sinceJam, out sbyte halfPeriod);
            Assert.Equal((FireModes.SemiAuto, "nf.zpack", 1f, true, (ushort)7, (sbyte)1, (sbyte)0), (volt.fireMode, volt.mag, volt.magazineBatteries.Single().charge, volt.FlashlightEnabled, sinceJam, halfPeriod, volt.ChamberSpentAmmo));
            Assert.Equal((true, anchor.transform, new Vector2(4.5f, 0.5f)), (volt.needsRetraction, volt.TetherTarget, volt.TetherPosition));
            // Applying the state plays the safety, magazine-load and flashlight sounds for the
            // changed fields.
            Assert.Equal(new[] { "gunsafety", "gunloadmag", "flashlighttoggle" }, Sound.played);
            volt.fireMode = FireModes.Safe;
            // A second read of the same payload after fireMode is set to Safe leaves bytes unread
            // and keeps Safe.
            Assert.NotEqual(0, Read(client, GunNetwork.ClientSync, state));
            Assert.Equal(FireModes.Safe, volt.fireMode);
            volt.ApplyTetherState(false, Vector2.zero);

            volt.fireMode = FireModes.SemiAuto;
            List<byte[]> flight = Sent(ExplosiveProjectileNetwork.MessageId, () =>
            {
                volt.Shoot(Host.Player);
                EngineLoop.RunFrames(13);
            });
            // A shot plus 13 frames gives three projectile messages.
            Assert.Equal(3, flight.Count);
            int projectiles = Flying();
            Assert.Equal(0, Read(client, ExplosiveProjectileNetwork.Receive, flight[0]));
            ExplosiveProjectile replica = Object.FindObjectsOfType<ExplosiveProjectile>().Last();
            // The replica's spawn position is read from the first payload as two floats at byte
            // offsets 5 and 9.
            Assert.Equal(new Vector2(BitConverter.ToSingle(flight[0], 5), BitConverter.ToSingle(flight[0], 9)), replica.Position);
            List<byte[]> end = Sent(ExplosiveProjectileNetwork.MessageId, () => EngineLoop.RunUntil(() => Flying() == projectiles));
            Assert.Equal(0, Read(client, ExplosiveProjectileNetwork.Receive, end.Last()));
            EngineLoop.RunFrame();
            // The last message from the host ends the replica on the client, and it is gone a
            // frame later.
            Assert.True(replica == null);

            RshGun gun = GunTests.Ready("nf.m1911", FireModes.SemiAuto);
            List<byte[]> ejection = null;
            byte[] shot = Sent(RshGun.ShootMessageId,
                () => ejection = Sent(RshGun.EjectionMessageId, () => gun.Shoot(Host.Player))).Single();
            // Velocity and arm angle are zeroed first, so the values asserted below come only from
            // replaying the shot.
            Host.Player.rb.velocity = Vector2.zero;
            Host.Player.armsAnimator.SetFloat("gunangle", 0f);
            Assert.Equal(0, Read(client, GunNetwork.ReceiveShoot, shot));
            // The shot replay applies recoil of 0.2 against the gun's facing and sets the arm
            // angle to 4.
            Assert.Equal(-0.2f * gun.transform.right.x, Host.Player.rb.velocity.x, 3);
            Assert.Equal(4f, Host.Player.armsAnimator.GetFloat("gunangle"), 3);
            Assert.Equal(0, Read(client, GunNetwork.ReceiveEjectionVisual, ejection.Single()));
            Assert.NotNull(GameObject.Find("EjectionVisual"));

            CasingAppearance casing = Object.FindObjectsOfType<CasingAppearance>().Last();
            byte[] look = Of(Sent(CasingAppearance.MessageId, () => EngineLoop.RunFrames(7)), casing).Single();
            // The casing's gun id and ammo index are overwritten, so the sync read must restore
            // nf.m1911 and ammo index 0.
            casing.gunId = null;
            casing.ammoIndex = 3;
            Assert.Equal(0, Read(client, CasingNetwork.ClientSync, look));
            Assert.Equal(("nf.m1911", (sbyte)0), (casing.gunId, casing.ammoIndex));
        });
    }

    [Fact]
    public void NativeClientsUseModdedGunsThroughTheirOwnMessages()
    {
        Session(() =>
        {
            ScavPlayer native = Join(false);
            Join(false);
            RshGun gun = Give<RshGun>(native, "nf.m1911");
            RshMag mag = Host.Spawn<RshMag>("smallmagazine");
            mag.Fill(0, 3);
            EngineLoop.RunFrame();
            // A custom magazine carries a disabled AmmoScript that mirrors its 3 rounds for native
            // clients.
            Assert.Equal((3, false), (mag.GetComponent<AmmoScript>().rounds, mag.GetComponent<AmmoScript>().enabled));
            gun.DragOnto(mag.it);
            GunScript proxy = gun.GetComponent<GunScript>();
            void Send(NetmsgId id, Action<NetDataWriter> fields) => SendAs(native, Native(id), fields);
            Send(NetmsgId.GunRack, writer => writer.Put(true));
            Send(NetmsgId.GunRack, writer => writer.Put(false));
            // Rack, release and safety-off arrive as vanilla messages. The GunScript proxy then
            // shows a magazine of 2, a round in the chamber, not racked and not safe.
            Send(NetmsgId.GunToggleSafety, writer => writer.Put(false));
            EngineLoop.RunFrame();
            Assert.Equal(FireModes.SemiAuto, gun.fireMode);
            Assert.Equal((true, 2, GunScript.RoundInChamber.HasBullet, false, false), (proxy.hasMag, proxy.roundsInMag, proxy.roundInChamber, proxy.racked, proxy.safe));
            // The gun must have been announced to native clients by its sync id.
            Assert.True(NetObjectRegistry.announced[new knetid(SyncId(gun))] > 0);

            void Shoot(bool recoilOnly) => Send(NetmsgId.PlayerBodyShoot, writer =>
            {
                writer.Put((ushort)native.clientId);
                writer.Put(SyncId(gun));
                writer.Put((Vector2)gun.transform.position);
                writer.Put(Vector2.right);
                // The final field is the recoil-only flag. When it is true, no round is spent and
                // no sound plays.
                writer.Put(recoilOnly);
            });
            Sound.played.Clear();
            Shoot(true);
            Assert.Equal(3, gun.rounds.Count(slot => slot >= 0));
            Assert.Empty(Sound.played);
            Shoot(false);
            Assert.Equal(2, gun.rounds.Count(slot => slot >= 0));
            // A real shot spends one round, 3 to 2, and logs both shot sounds.
            Assert.Equal(new[] { "gunrifleshot", "gunpistolshot" }, Sound.played);
            Send(NetmsgId.GunRack, writer => writer.Put(true));
            Assert.False(gun.racked);
            Send(NetmsgId.GunEjectMag, writer => { });
            Assert.True(string.IsNullOrEmpty(gun.mag));

            JObject snapshot = ItemRegistry.CaptureNetworkSnapshot();
            // The network snapshot leaves out smallmagazine and marks nf.mp5mag unusable. Applying
            // it keeps the local nf.mp5mag usable.
            Assert.Null(snapshot["smallmagazine"]);
            Assert.False((bool)snapshot["nf.mp5mag"]["usable"]);
            ItemRegistry.ApplyNetworkSnapshot(snapshot);
            Assert.True(Item.GlobalItems["nf.mp5mag"].usable);
        });
    }

    [Fact]
    public void ThornslingerTakesThisModsMagazinesAndGivesThemBack()
    {
        GunScript thornslinger = Host.Spawn<GunScript>("thornslinger");
        Host.Hold(thornslinger.GetComponent<Item>());
        RshMag rifle = Host.Spawn<RshMag>("riflemagazine");
        // The rifle magazine is loaded with two rifle rounds around a 9mm round, so the order of
        // ammo types can be checked after the round trip.
        foreach (string round in new[] { "556round", "9mmround", "556round" }) rifle.DragOnto(Host.Spawn<Item>(round));
        Host.Player.CombineItems(thornslinger.GetComponent<Item>(), rifle.it);
        // The vanilla gun sees a rifle magazine holding all 3 rounds.
        Assert.Equal((true, GunScript.AmmoType.Rifle, 3), (thornslinger.hasMag, thornslinger.ammoType, thornslinger.roundsInMag));
        thornslinger.UnloadMag();
        // Unloading gives back an RshMag in slot 1 that keeps each round's ammo index in order,
        // with the remaining slots empty.
        Assert.Equal(new sbyte[] { 0, 1, 0, -2, -2 }, Host.Player.GetItem(1).GetComponent<RshMag>().rounds);

        Session(() =>
        {
            ScavPlayer client = Join();
            Body body = client.netBody.body;
            GunScript remote = Give<GunScript>(client, "thornslinger");
            RshMag small = Host.Spawn<RshMag>("smallmagazine");
            small.Fill(0, 4);
            Multiplayer.AsClient(client, () => body.CombineItems(remote.GetComponent<Item>(), small.it));
            Assert.Equal((true, 4), (remote.hasMag, remote.roundsInMag));
            // A native eject message makes the host hand back the client's magazine with all 4
            // rounds and no alert.
            SendAs(client, Native(NetmsgId.GunEjectMag));
            Assert.Equal(4, body.GetItem(1).GetComponent<RshMag>().TotalRounds());
            Assert.Empty(client.alerts);
        });
    }
}
