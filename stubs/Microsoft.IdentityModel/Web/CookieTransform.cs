// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the base of the federation server's
// cookie transforms.
namespace Microsoft.IdentityModel.Web
{
    public abstract class CookieTransform
    {
        public abstract byte[] Encode(byte[] value);

        public abstract byte[] Decode(byte[] encoded);
    }
}
