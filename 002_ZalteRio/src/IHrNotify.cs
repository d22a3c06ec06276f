using System.Threading.Tasks;

namespace ZalteRio.Hr.Ports
{
    /// <summary>Messages to people (false when the host cannot send) and events for the host.</summary>
    public interface IHrNotify
    {
        Task<bool> Send(string channel, string to, string subject, string text, string locale);
        Task Raise(OwnEvent e);
    }
}
