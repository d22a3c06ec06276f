using System.Threading.Tasks;

namespace ZalteRio.Hr.Ports
{
    /// <summary>Where document scans are kept: put gives back the file's id; get gives null when
    /// the file cannot be read here.</summary>
    public interface IHrFiles
    {
        Task<string> Put(string doc, byte[] plain, string contentType);
        Task<byte[]> Get(string doc, string id);
        Task<bool> Remove(string doc, string id);
        long MaxBytes { get; }
    }
}
