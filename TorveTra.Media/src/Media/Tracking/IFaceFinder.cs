using System.Collections.Generic;
using TorveTra.Model;

namespace TorveTra.Media.Tracking;

// Boxes in frame pixels, no positives → empty.
public interface IFaceFinder
{
    IReadOnlyList<RectD> Find(GreyFrame frame);
}
