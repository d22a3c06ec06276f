namespace ZalteRio
{
    /// <summary>Marks a window that follows the screen-scale setting on its own (it sizes its
    /// fonts and controls through Ui.F and Ui.S), so the scaling pass must leave it as it is.</summary>
    public interface IScalesItself
    {
    }
}
