// Stand-in for the Dual Swords mod: the one member ZenveRen reads by reflection, the set of item
// names that show their offhand blade in the left hand.
using System.Collections.Generic;

namespace DualSwords
{
    public static class LeftHandPatch
    {
        private static HashSet<string> CatalogueIds { get; } = new HashSet<string> { "SwordGoldDual" };
    }
}
