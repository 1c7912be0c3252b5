// Stand-in for the game's Verse.Sound namespace: sounds are not played; a def names them.
using Verse;

namespace Verse.Sound
{
    public class SoundDef : Def
    {
    }
}
