/*
 * Applies gun state sent over the network on both sides. ClientSync, ReceiveShoot and
 * ReceiveEjectionVisual run on clients and update local RshGun instances from host packets.
 * ServerReceiver runs on the host: it checks a player's requested gun action and then calls the
 * matching RshGun method. The jam and tether Write/Read pairs are shared helpers, and each Read
 * must consume fields in exactly the order its Write produced them, because the packet has no
 * field markers.
 */
using LiteNetLib.Utils;
using System;
using System.Collections.Generic;
using Together;
using UnityEngine;

namespace NewFirearms {
    /// <summary>
    /// Handling networking part between remote clients and vice-versa.
    /// </summary>
    static internal class GunNetwork {
        /// <summary>
        /// Reads the gun id and a two-component signed-byte direction first. The effect is shown
        /// only when the id resolves to an item that has an RshGun with a loaded prop; otherwise
        /// the packet is quietly dropped.
        /// </summary>
        public static void ReceiveEjectionVisual(NetDataReader reader) {
            reader.Get(out ushort netId);
            reader.Get(out sbyte dirX);
            reader.Get(out sbyte dirY);
            if (ItemSync.TryGetItem(new knetid(netId), out SyncInfo gunInfo, out Item gunItem) && gunItem != null && gunItem.TryGetComponent(out RshGun gun) && gun.prop != null) {
                gun.ShowEjectionVisual(dirX, dirY);
            }
        }

        /// <summary>
        /// Packet include:
        /// 1. Guns ItemId               (ushort) (etc. Is it actually our gun?)
        /// 2. Snapshot number           (uint) (older snapshots are ignored)
        /// 3. Real Firemode             (byte) (For: toggle firemode sound)
        /// 4. Real rackness             (bool)
        /// 5. Does it recived mag       (bool) (for: don't change anything related to mag if false)
        /// [R-if-yes] -> 6. MagID       (string) (for: setup what kind of mag is it, if null -> magless)
        /// 7. Real amount of ammo       (ushort)
        /// 8. Real rounds list          (sbyte each)
        /// 9. Last action               (byte) (0x80 flag means jam was cleared)
        /// 10. Jam, battery and tether state
        /// 11. Flashlight (bool), spent chamber ammo (sbyte), laser (bool)
        /// </summary>
        public static void ClientSync(NetDataReader reader) {
            // Unlike ReceiveShoot, an unknown id or a missing RshGun throws here instead of
            // logging, so the rest of the packet is never read.
            reader.Get(out ushort netId);
            if (!ItemSync.TryGetItem(new knetid(netId), out SyncInfo gunInfo, out Item gunItem)) {
                throw new Exception("[NewFirearms] Recived gun sync info for non-registred gun!");
            }

            if (!gunItem.TryGetComponent(out RshGun gun)) {
                throw new Exception("[NewFirearms] Gun sync packet refering to item without RshGun component :tourniqet:");
            }
            // The snapshot number is consumed before the check, and a rejected snapshot returns
            // before any gun field is changed.
            if (!gun.AcceptSnapshot(reader.GetUInt()))
                return;
            gun.existed = true;
            bool updateSprite = false;
            reader.Get(out byte firemode);

            // The toggle sound only plays when the received mode differs from the local one, so
            // repeated snapshots with the same mode stay silent.
            if (firemode != gun.fireMode) {
                Sound.Play(gun.prop.toggleFireModeAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            }

            gun.fireMode = firemode;
            reader.Get(out bool racked);
            // Battery-fed guns are never treated as racked locally, whatever the sender wrote.
            if (gun.prop.feedType == FeedKind.Battery)
                racked = false;

            string magId = null;
            // The mag id string is only present on the wire when this flag is set; if it is false,
            // magId stays null and the gun is treated as magless.
            reader.Get(out bool hasMag);
            if (hasMag)
                reader.Get(ref magId);

            // True only when a mag was present locally and the packet has none. The removal sound
            // for it is held back until lastAction is known, so that a jam clear can suppress it.
            // A newly attached mag plays the load sound at once. Swapping one non-empty id for
            // another matches neither branch, so neither a sound nor a sprite refresh happens.
            bool magRequiresUpdate = string.IsNullOrEmpty(magId) && !string.IsNullOrEmpty(gun.mag);
            if (magRequiresUpdate) {
                updateSprite = true;
            } else if (!string.IsNullOrEmpty(magId) && string.IsNullOrEmpty(gun.mag)) {
                updateSprite = true;
                Sound.Play(gun.prop.loadMagAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            }
            gun.mag = magId;
            reader.Get(out ushort ammoCount);
            // A count of zero aborts the sync, so a valid packet always carries at least one round
            // entry.
            if (ammoCount == 0)
                throw new Exception("[NewFirearms] Attempt to initalize rounds with count of 0!");
            
            // The existing list is reused and cleared instead of replaced, so any other holder of
            // this list sees the new contents.
            if (gun.rounds == null) {
                gun.rounds = new List<sbyte>(ammoCount);
            }else
                gun.rounds.Clear();

            for (ushort i = 0; i < ammoCount; i++) {
                reader.Get(out sbyte round);
                gun.rounds.Add(round);
            }
            reader.Get(out byte lastAction);
            // The remaining reads must follow the sender's write order: jam state, battery,
            // tether, flashlight, spent chamber ammo, laser.
            ReadJamState(gun, reader);

            gun.SetBatteryState(BatteryNetwork.Read(reader));
            ReadTetherState(gun, reader);
            // The flashlight is forced off on guns that report no flashlight, but the bool is
            // still read so later fields stay aligned.
            gun.FlashlightEnabled = reader.GetBool() && gun.HasFlashlight();
            gun.ChamberSpentAmmo = reader.GetSByte();
            gun.ApplyLaserState(reader.GetBool());

            // The high bit is a flag and is stripped before the action code is compared. For
            // example, 0x81 gives jamCleared true and lastAction 1, so no remove-mag sound plays.
            bool jamCleared = (lastAction & 0x80) != 0;
            lastAction = (byte)(lastAction & ~0x80);

            if (!jamCleared && (magRequiresUpdate || 1 == lastAction)) {
                Sound.Play(gun.prop.removeMagAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            }

            // Each of codes 2, 3, 4, 6 and 7 plays one fixed sound. Other codes, including 5, play
            // nothing here.
            if (2 == lastAction) {
                Sound.Play(gun.prop.unshootAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            } else if (3 == lastAction) {
                Sound.Play(gun.prop.jamAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            } else if (4 == lastAction) {
                Sound.Play(gun.prop.loadRoundAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            } else if (6 == lastAction) {
                Sound.Play(gun.prop.rackAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            } else if (7 == lastAction) {
                Sound.Play("flashlighttoggle", gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            }

            // The rack and unrack sounds need both a real change of rack state and lastAction 5.
            // Without the state change only the sprite is left untouched; code 6 above plays the
            // rack sound regardless.
            if (racked && !gun.racked) {
                updateSprite = true;
                if (5 == lastAction)
                    Sound.Play(gun.prop.rackAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            } else if (!racked && gun.racked) {
                updateSprite = true;
                if (5 == lastAction)
                    Sound.Play(gun.prop.unrackAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunItem));
            }
            gun.racked = racked;
            // Called after gun.racked is updated, with the same value that was just stored.
            gun.ObserveRackSnapshot(racked);
            // The sprite is rebuilt at most once per snapshot, and only if the mag or rack state
            // visibly changed.
            if (updateSprite) {
                gun.UpdateSprite();
            }
        }

        /// <summary>
        /// 99% For server. Actions much same like RshGun actions methods:
        /// 0. Shooting                  (+Vec2 ClientPosition + bool OverrideClientSideCartridge)
        /// 1. Rack                      (+bool, ignored if gun already is in that state)
        /// 2. Add round to mag/chamber  (+knetid)
        /// 3. Remove mag (if has one)   (No more additional info)
        /// 4. Toggle firemode           (?, always can change)
        /// 5. Releasing trigger         (?, release the trigger brah)
        /// 6. Clean jamstate
        /// 7. Toggle flashlight
        /// 8. Client shot state         (+Vec2 ClientPosition + bool OverrideClientSideCartridge)
        /// 9. Toggle laser              (bool LaserEnabled, client->host action)
        /// </summary>
        public static void ServerReceiver(ScavPlayer plr, NetDataReader reader) {
            reader.Get(out ushort gunId);
            reader.Get(out byte action);

            // Codes of 10 and up are rejected before RshGun.ACTIONS_NAME is indexed by the action
            // code in the denial messages below.
            if (10 <= action) {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.unknown"), false);
                return;
            }

            if (!ItemSync.TryGetItem(new knetid(gunId), out SyncInfo gunInfo, out Item gunItem)) {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.unregistered", ModLocale.Get(RshGun.ACTIONS_NAME[action])), false);
                return;
            }
            if (!gunItem.TryGetComponent(out RshGun gun)) {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.invalid", ModLocale.Get(RshGun.ACTIONS_NAME[action])), false);
                return;
            }
            if (!plr.TryGetNetBody(out NetBody netBody)) {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.noBody", ModLocale.Get(RshGun.ACTIONS_NAME[action])), false);
                return;
            }

            // With strictSync on, the player's body must be within reach distance 20 of the gun,
            // and the same rule is applied to the round item for action 2.
            if (Plugin.sett.strictSync && !ItemSync.CheckIfBodyReachThisItem(gunInfo, netBody.body, 20f)) {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.outOfReach", ModLocale.Get(RshGun.ACTIONS_NAME[action])), true);
                return;
            }

            if (0 == action || 8 == action) {
                // The shooter must hold the gun in body item slot 0 or 1; otherwise the request is
                // ignored with no denial message.
                if (netBody.body.GetItem(0) != gunItem && netBody.body.GetItem(1) != gunItem)
                    return;
                Vector2? clientPos = null;
                // The client position is optional and takes two floats, eight bytes. NaN or
                // infinite values are denied. Under strictSync the position is still read, so the
                // trailing cartridge flag stays aligned, but it is discarded and null is passed
                // on.
                if (reader.AvailableBytes >= 8) {
                    Vector2 candidate = new Vector2(reader.GetFloat(), reader.GetFloat());
                    if (float.IsNaN(candidate.x) || float.IsInfinity(candidate.x) ||
                        float.IsNaN(candidate.y) || float.IsInfinity(candidate.y)) {
                        NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.invalidShotPosition"), false);
                        return;
                    }

                    if (!Plugin.sett.strictSync) {
                        clientPos = candidate;
                    }
                }
                // This trailing flag is optional too; an empty remainder reads as false.
                bool overrideCartridge = reader.AvailableBytes > 0 && reader.GetBool();

                if (action == 0) {
                    gun.Shoot(netBody.body, clientPos, overrideCartridge);
                } else {
                    gun.UpdateClientShotState(netBody.body, clientPos, overrideCartridge);
                }
            } else if (1 == action) {
                // A missing rack bool leaves rackness null, which always falls through to Rack.
                bool? rackness = reader.AvailableBytes > 0 ? reader.GetBool() : default(bool?);

                // Don't update if no new info
                if (gun.prop.feedType != FeedKind.Battery &&
                    rackness.HasValue && gun.racked == rackness.Value) {
                    // The client asked for the state the gun is already in, so the host only sends
                    // its current state back instead of racking. This shortcut is skipped for
                    // battery-fed guns.
                    gun.SyncIfHost(0);
                    return;
                }

                // Battery-fed guns always reach this call, even when rackness matches.
                gun.Rack(true, netBody.body);
            } else if (2 == action) { // Client give server a mag or chamber
                reader.Get(out ushort gunRoundId);
                if (!ItemSync.TryGetItem(new knetid(gunRoundId), out SyncInfo roundInfo, out Item roundItem)) {
                    NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.roundUnregistered"), false);
                    return;
                }
                if (Plugin.sett.strictSync && !ItemSync.CheckIfBodyReachThisItem(roundInfo, netBody.body, 20f)) {
                    NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.gun.roundOutOfReach"), true);
                    return;
                }

                // Both the gun and the round have passed the registration and reach checks before
                // the round is dragged onto the gun.
                gun.DragOnto(roundItem);
            } else if (3 == action) { // Client wants remove mag
                gun.RemoveMag(netBody.body);
            } else if (4 == action) {
                gun.ToggleFireMode();
            } else if (5 == action) {
                gun.ReleaseTrigger();
            } else if (6 == action) {
                gun.ClearJam();
            } else if (7 == action) {
                gun.ToggleFlashlight();
            } else if (9 == action && reader.AvailableBytes > 0) {
                gun.SetLaserEnabled(reader.GetBool());
            }
        }

        public static void ReceiveShoot(NetDataReader reader) {
            reader.Get(out ushort gunNetId);
            RshGun gun = null;
            // A failed lookup only logs a warning and leaves gun null, so the recoil, angle and
            // ragdoll fields are still read and the trailing visuals can be deserialized at the
            // right offset.
            if (!ItemSync.TryGetItem(new knetid(gunNetId), out SyncInfo gunInfo, out Item gunItem)) {
                Debug.LogWarning("[NewFirearms] Recived shoot notify for non-registred item! Are you missing addon?");
            } else if (!gunInfo.IsItem()) {
                Debug.LogWarning("[NewFirearms] Shoot notify refering to not item :tourniqet:");
            }else if (!gunInfo.go.TryGetComponent(out gun)) {
                Debug.LogWarning("[NewFirearms] Shoot notify refering to item without RshGun component :tourniqet:");
            }

            #region Read gun recoil, angle etc...
            reader.Get(out float gunRecoil);
            reader.Get(out float gunAngle);
            reader.Get(out bool gunForceRagdoll);
            #endregion

            if (null != gun) {
                Sound.Play(gun.prop.shootAudio, gun.transform.position, PlayerCamera.main.body.HoldingItem(gunInfo.item), false);
            }

            if (null != gun && null != gun.transform.parent && gun.transform.parent.TryGetComponent(out InventorySlot slot)) {
                NativeGameFeatures.UnlockFiringAchievement(slot.body);
                // Recoil pushes the holder against the gun's right axis, mirrored by facing. For
                // example, recoil 2 on a right-facing body subtracts 2 × gun.right from both
                // velocities; facing left flips the sign.
                float facing = slot.body.isRight ? 1f : -1f;

                slot.body.rb.velocity -= (Vector2)gun.transform.right * facing * gunRecoil;
                slot.body.lastTimeStepVelocity -= (Vector2)gun.transform.right * facing * gunRecoil;
                // The animator gun angle is offset by eight times the received angle, e.g. 0.5
                // adds 4.
                slot.body.armsAnimator.SetFloat("gunangle", slot.body.armsAnimator.GetFloat("gunangle") + gunAngle * 8);
                
                // The minigame recoil is only added for the body that the local camera follows,
                // and only when the minigame is in use.
                if (PlayerCamera.main.body == slot.body && GunMinigame.Plugin.useMinigame) {
                    // Add recoil...
                    GunMinigame.MinigameManager.GetOrAddInstance().AddRecoil(gunRecoil, gunAngle);
                }
                if (gunForceRagdoll) {
                    slot.body.Ragdoll();
                }
            } else {
                Debug.LogWarning("[NewFirearms] Host says that gun is being shot, but im unable to find who shoots it, ummm, okay ig???");
            }

            // Shot visuals are drawn even when the gun or its holder could not be resolved.
            ShootManager.DrawVisuals(ShootVisuals.Deserialize(ref reader));
        }

        internal static void WriteTetherState(RshGun gun, NetDataWriter writer) {
            // Wire layout: a retraction bool, then the world point, then a target bool, then sync
            // id and target-local point. Each later group is only written when the flag before it
            // is true.
            writer.Put(gun.needsRetraction);
            if (!gun.needsRetraction)
                return;

            Vector2 worldPoint = gun.TetherPosition;
            writer.Put(worldPoint.x);
            writer.Put(worldPoint.y);

            SyncInfoGameObjectTracker syncTarget = gun.TetherTarget != null ?
                gun.TetherTarget.GetComponentInParent<SyncInfoGameObjectTracker>() : null;
            writer.Put(syncTarget != null);
            if (syncTarget == null)
                return;

            // The sync id is narrowed to ushort to match the id size used elsewhere in these
            // packets.
            writer.Put((ushort)syncTarget.syncId);
            // The point is also sent relative to the target, so the receiver can rebuild it
            // against the target's own pose on that side.
            Vector2 localPoint = syncTarget.transform.InverseTransformPoint(worldPoint);
            writer.Put(localPoint.x);
            writer.Put(localPoint.y);
        }

        private static void ReadTetherState(RshGun gun, NetDataReader reader) {
            if (!reader.GetBool()) {
                gun.ApplyTetherState(false, Vector2.zero, null);
                return;
            }

            Vector2 worldPoint = new Vector2(reader.GetFloat(), reader.GetFloat());
            Transform replicatedTarget = null;
            if (reader.GetBool()) {
                ushort syncId = reader.GetUShort();
                Vector2 localPoint = new Vector2(reader.GetFloat(), reader.GetFloat());
                // If the target resolves locally, the world point is recomputed from the local
                // offset so the tether follows the target. If it does not resolve, the sent world
                // point is kept and the target stays null.
                if (NetObjectRegistry.TryGetSyncInfo(new knetid(syncId), out SyncInfo syncInfo) &&
                    syncInfo.go != null) {
                    replicatedTarget = syncInfo.go.transform;
                    worldPoint = replicatedTarget.TransformPoint(localPoint);
                }
            }

            gun.ApplyTetherState(true, worldPoint, replicatedTarget);
        }

        /// <summary>
        /// Layout: kind as a byte, rounds as a ushort, half period as an sbyte. ReadJamState reads
        /// the same three fields in the same order.
        /// </summary>
        internal static void WriteJamState(RshGun gun, NetDataWriter writer) {
            gun.GetJamState(out byte kind, out ushort rounds, out sbyte halfPeriod);
            writer.Put(kind);
            writer.Put(rounds);
            writer.Put(halfPeriod);
        }

        private static void ReadJamState(RshGun gun, NetDataReader reader) {
            reader.Get(out byte kind);
            reader.Get(out ushort rounds);
            reader.Get(out sbyte halfPeriod);
            gun.ApplyJamState(kind, rounds, halfPeriod);
        }
    }
}
