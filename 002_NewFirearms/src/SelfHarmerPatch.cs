using LiteNetLib;
using LiteNetLib.Utils;
using HarmonyLib;
using Together;

namespace NewFirearms
{
    /// <summary>
    /// Self-harm with a ready gun of this mod: the gun fires into the body's head. A multiplayer
    /// client asks the host to do it for its own body.
    /// </summary>
    [HarmonyPatch(typeof(SelfHarmer), nameof(SelfHarmer.AttemptHarm))]
    internal static class SelfHarmerPatch
    {
        internal const string MessageId = "NewFirearms_GunSuicide";

        private static bool Prefix(SelfHarmer __instance)
        {
            Body body = __instance.body;
            if (body == null || !body.alive || body.happiness >= 0f || !TryGetReadyGun(body, out RshGun gun)) return true;
            gun.Discharge(body, null, body.limbs[0]);
            return false;
        }

        private static bool TryGetReadyGun(Body body, out RshGun gun)
        {
            gun = body.FindByTagThorough("gun", out Item item) ? item.GetComponent<RshGun>() : null;
            return gun != null && gun.IsReady();
        }

        internal static void RequestGunSuicide()
        {
            NetDataWriter writer = Multiplayer.CreateNamedWriter(MessageId);
            DeliveryMethod delivery = DeliveryMethod.ReliableOrdered;
            Net.Client_SendToServer(ref delivery, ref writer);
        }

        /// <summary>
        /// The host does for the player's body what the suicide command does for a local one.
        /// </summary>
        internal static void ReceiveGunSuicide(ScavPlayer plr, NetDataReader reader)
        {
            if (!plr.TryGetNetBody(out NetBody netBody) || !TryGetReadyGun(netBody.body, out _))
            {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.command.suicide.notReady"));
                return;
            }
            float oldHappiness = netBody.body.happiness;
            netBody.body.happiness = -100000F;
            netBody.body.harmer.AttemptHarm();
            netBody.body.happiness = oldHappiness;
        }
    }
}
