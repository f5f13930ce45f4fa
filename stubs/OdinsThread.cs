// Stand-in for Odin's Thread, another mod by the same maker: only its plugin under its GUID, so that it counts as
// installed. Its trail file is written by whoever tries it, in the format Route.Thread reads.
using BepInEx;

namespace OdinsThread
{
    [BepInPlugin("talvira.valheim.odinsthread", "Odin's Thread", "1.0.0")]
    public class ThreadPlugin : BaseUnityPlugin { }
}
