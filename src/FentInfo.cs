using System.Net;

namespace Galvetro.Mediator
{
    /// <summary>
    /// The public addresses of a message's sender (sfent) and receiver (dfent) where they are
    /// behind NAT; null where they are not, or are not known.
    /// </summary>
    public class FentInfo
    {
        public IPEndPoint sfent;
        public IPEndPoint dfent;

        public FentInfo(IPEndPoint sfent, IPEndPoint dfent)
        {
            this.sfent = sfent;
            this.dfent = dfent;
        }
    }
}
