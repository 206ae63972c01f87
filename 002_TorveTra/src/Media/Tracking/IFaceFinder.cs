using System.Collections.Generic;
using TorveTra.Model;

namespace TorveTra.Media.Tracking;

// :1368. Whole-frame box (normalized), no positives → empty.
public interface IFaceFinder
{
    IReadOnlyList<RectD> Find(GreyFrame frame);
}
