/*
 * Calls the non-public CreateKeyIdentifierClause method of SecurityTokenParameters on a wrapped
 * instance through reflection. The public type is referenced directly, so only the method has to
 * be searched for. A filtered FindMembers call picks the non-generic overload, and its MethodInfo
 * is cached in a static field under a lazily created lock, shared by all instances. If the lookup
 * finds nothing usable, a CryptographicException naming the expected signature is thrown.
 */
using System;
using System.Reflection;
using System.Threading;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security.Tokens;
using System.Security.Cryptography;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    // This class stubs for the SecurityTokenParameters class in System.ServiceModel.

    class CPSecurityTokenParameters
    {
        private static Object _internalSyncObject; // object on which to synchronization.

        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    // If threads race, CompareExchange keeps only the first object, so all callers
                    // lock on the same instance.
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        #region Fields
        // parameter this
        private Object _this;

        // delegated methods
        private static MethodInfo _createKeyIdentifierClauseMethod;
        #endregion

        #region Properties
        internal static Type OriginalType
        {
            get
            {
                return typeof(SecurityTokenParameters);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// obj should be a SecurityTokenParameters or a derived instance, because the cached method
        /// is invoked on it.
        /// </summary>
        public CPSecurityTokenParameters(Object obj)
        {
            _this = obj;
        }
        #endregion

        #region Methods and Properties

        #region CreateKeyIdentifierClause

        /// <summary>
        /// A member passes only if its name is CreateKeyIdentifierClause and it is not generic;
        /// filterCriteria is ignored. The cast is valid because FindMembers is asked for methods
        /// only.
        /// </summary>
        private static bool CreateKeyIdentifierClause_MemberFilter(MemberInfo m, Object filterCriteria)
        {
            if (m.Name != "CreateKeyIdentifierClause")
                return false;

            MethodInfo methInfo = (MethodInfo)m;

            if (methInfo.IsGenericMethod)
                return false;

            return true;
        }

        private static MethodInfo CreateKeyIdentifierClauseMethod
        {
            get
            {
                if (_createKeyIdentifierClauseMethod == null)
                {
                    lock (InternalSyncObject)
                    {
                        MemberInfo[] members = OriginalType.FindMembers(MemberTypes.Method, BindingFlags.NonPublic | BindingFlags.Instance, new MemberFilter(CreateKeyIdentifierClause_MemberFilter), null);
                        // Only the first match is used, so the filter must narrow the search to
                        // the one overload this wrapper calls.
                        _createKeyIdentifierClauseMethod = members[0] as MethodInfo;
                        if (_createKeyIdentifierClauseMethod == null)
                            throw new CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "SecurityTokenParameters", "CreateKeyIdentifierClause(SecurityToken, SecurityTokenReferenceStyle)"));
                        Thread.MemoryBarrier();
                    }
                }
                return _createKeyIdentifierClauseMethod;
            }
        }

        public SecurityKeyIdentifierClause CreateKeyIdentifierClause(SecurityToken token, SecurityTokenReferenceStyle referenceStyle)
        {
            // The arguments are passed in the order token, referenceStyle, matching the parameters
            // of the found method.
            return (SecurityKeyIdentifierClause)CreateKeyIdentifierClauseMethod.Invoke(_this, new Object[] { token, referenceStyle });
        }
        #endregion

        #endregion
    }
}
