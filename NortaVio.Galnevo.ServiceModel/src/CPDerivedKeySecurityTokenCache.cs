using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Threading;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// The framework's DerivedKeyCachingSecurityTokenSerializer+DerivedKeySecurityTokenCache:
    /// its type, and static access to an instance's members through the instance wrapper
    /// CP2DeriveKeySecurityTokenCache.
    /// </summary>
    internal static class CPDerivedKeySecurityTokenCache
    {
        private static Type _originalType;

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                _originalType = MasterServiceModel.DetouredAssembly.GetType(
                    "System.ServiceModel.Security.DerivedKeyCachingSecurityTokenSerializer+DerivedKeySecurityTokenCache", true);
                Thread.MemoryBarrier();
                return _originalType;
            }
        }

        /// <summary>
        /// The derived keys the cached entry holds.
        /// </summary>
        internal static ReadOnlyCollection<SecurityKey> get_SecurityKeys(object cachedToken)
        {
            return new CP2DeriveKeySecurityTokenCache(cachedToken).SecurityKeys;
        }
    }
}
