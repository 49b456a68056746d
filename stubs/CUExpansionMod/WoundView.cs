// Stand-in for the game's expansion mod: the wound view of its health panel, which names the
// specimen the player is.
namespace CUExpansionMod.CUScripts
{
    public static class WoundView
    {
        public static string specimenId = "Specimen 6";
    }
}
