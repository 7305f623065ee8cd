using DatabaseCore;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
    }
}
