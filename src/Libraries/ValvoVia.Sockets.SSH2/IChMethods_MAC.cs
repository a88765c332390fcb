/*
 * Registers the MAC methods available for negotiation, mapping each wire name to the class that
 * implements it, and supplies an ordered list of default names.
 */
namespace ValvoVia.Sockets.SSH2
{
    public class IChMethodsManager_MAC : IChMethodsManager<IChMethodsManager_MAC, IChMAC>
    {
        protected override Dictionary<string, Type> GetAllMethodsCore()
        {
            return new Dictionary<string, Type>
            {
                {"hmac-sha2-256-etm@openssh.com", typeof (IChMAC_sha2_256_etm)},
                {"hmac-sha2-512-etm@openssh.com", typeof (IChMAC_sha2_512_etm)},
                {"hmac-sha1-etm@openssh.com", typeof (IChMAC_sha1_etm)},
                {"hmac-md5-etm@openssh.com", typeof (IChMAC_md5_etm)},
                {"hmac-sha2-256", typeof(IChMAC_sha2_256)},
                {"hmac-sha2-512", typeof (IChMAC_sha2_512)},
                {"hmac-sha1", typeof (IChMAC_sha1)},
                {"hmac-md5", typeof (IChMAC_md5)}
            };
        }

        /// <summary>
        /// Default names in the order given; both md5 variants are registered but left out of this
        /// list.
        /// </summary>
        protected override IEnumerable<string> GetDefaultMethodNamesCore()
        {
            return new List<string>
            {
                "hmac-sha2-256-etm@openssh.com",
                "hmac-sha2-512-etm@openssh.com",
                "hmac-sha1-etm@openssh.com",
                "hmac-sha2-256",
                "hmac-sha2-512",
                "hmac-sha1",
            };
        }
    }
}
