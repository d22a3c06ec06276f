using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Where the stock lots are kept (Store on the desktop, see StoreLots).</summary>
    public interface ILotStore
    {
        List<Lot> Lots { get; }
        void SaveLots();
        void AppendLotMove(LotMove m);
    }
}
