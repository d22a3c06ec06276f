using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Where orders come from and where their state goes back to</summary>
    public interface IKitchenSource
    {
        List<KitchenOrder> Load();
        void SetStatus(KitchenOrder o, string status);
        void SetPaused(KitchenOrder o, bool paused);
        void Remove(KitchenOrder o);
        void ClearDone();
        string Describe();
    }

    public delegate string NumPadExtra();
}
