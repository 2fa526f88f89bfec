/*
 * Redirects the framework's
 * AggregateSecurityHeaderTokenResolver.TryResolveTokenFromIntrinsicKeyClause to the method of that
 * name in this class. The redirected method handles EncryptedKeyIdentifierClause itself. It first
 * resolves the encrypting token through the framework's SimpleTokenResolver.TryResolveToken,
 * called by reflection. It then builds the result with
 * CPSecurityUtils.CreateTokenFromEncryptedKeyClause. Any other clause is passed to
 * TryResolveTokenFromIntrinsicKeyClauseOld. When the framework type is absent,
 * GetDetouredProcAddress reports -2 instead of an address.
 */
using System;
using System.Security.Cryptography;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceModel.Security;
using System.Threading;

using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPAggregateSecurityHeaderTokenResolver
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _TryResolveTokenMethod;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object newInternalSyncObject = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, newInternalSyncObject, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // throwOnError is false, so OriginalType is null when the framework assembly
                    // has no such type, and that null is what callers test.
                    _originalType = assembly.GetType("System.ServiceModel.Security.AggregateSecurityHeaderTokenResolver", false);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPAggregateSecurityHeaderTokenResolver));
            detourHelper.MakeOneDetourMethod("TryResolveTokenFromIntrinsicKeyClause");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // -2 is returned as a marker for the absent type, without building a DetourHelper.
            if (OriginalType == null)
                return new IntPtr(-2);

            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPAggregateSecurityHeaderTokenResolver));
            return detourHelper.GetProcAddress("TryResolveTokenFromIntrinsicKeyClause");
        }

        private static MethodInfo TryResolveTokenMethod
        {
            get
            {
                if (_TryResolveTokenMethod != null)
                    return _TryResolveTokenMethod;

                lock (InternalSyncObject)
                {
                    // The '+' names a nested type; throwOnError is true, so a missing
                    // SimpleTokenResolver throws here.
                    Type simpleResolverType = typeof(SecurityTokenResolver).Assembly.GetType(
                        "System.IdentityModel.Selectors.SecurityTokenResolver+SimpleTokenResolver", true);
                    // The exact parameter list, with SecurityToken passed by reference for the out
                    // parameter, picks the single overload that this file calls.
                    _TryResolveTokenMethod = simpleResolverType.GetMethod("TryResolveToken",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(SecurityKeyIdentifier), typeof(SecurityToken).MakeByRefType() },
                        null);
                    // A missing method is reported as CryptographicException with the
                    // incompatible-framework message; the field stays null, so the next access
                    // looks it up again.
                    if (_TryResolveTokenMethod == null)
                        throw new CryptographicException(
                            String.Format(Properties.Resources.Culture,
                                          Properties.Resources.Cryptography_IncompatibleFramework,
                                          "AggregateSecurityHeaderTokenResolver",
                                          "TryResolveToken(SecurityKeyIdentifier, SecurityToken)"));
                    Thread.MemoryBarrier();
                }
                return _TryResolveTokenMethod;
            }
        }

        public bool TryResolveToken(SecurityKeyIdentifier keyIdentifier,
                                    out SecurityToken token)
        {
            // The null slot receives the out value: reflection writes by-reference results back
            // into this array, and it is read from there after Invoke.
            object[] methodParameters = new object[] { keyIdentifier, null };
            bool result = (bool)TryResolveTokenMethod.Invoke(this, methodParameters);
            // The as-cast turns a non-token value into null instead of throwing.
            token = methodParameters[1] as SecurityToken;
            return result;
        }

        [SecuritySafeCritical]
        public bool TryResolveTokenFromIntrinsicKeyClause(
            SecurityKeyIdentifierClause keyIdentifierClause, out SecurityToken token)
        {
            DetourTraceHelper.Call();
            // Encrypted-key clauses are resolved here instead of by the framework, so the key is
            // unwrapped by CPSecurityUtils.
            if (keyIdentifierClause is EncryptedKeyIdentifierClause)
            {
                SecurityToken encryptingToken = null;
                EncryptedKeyIdentifierClause encryptedKeyClause = (EncryptedKeyIdentifierClause)keyIdentifierClause;
                SecurityKeyIdentifier skiEncrypting = encryptedKeyClause.EncryptingKeyIdentifier;
                // The encrypting key identifier must resolve first, because
                // CreateTokenFromEncryptedKeyClause needs the token that encrypted the key.
                if (this.TryResolveToken(skiEncrypting, out encryptingToken))
                {
                    token = CPSecurityUtils.CreateTokenFromEncryptedKeyClause(encryptedKeyClause, encryptingToken);
                    return true;
                }
                // If the encrypting token cannot be found, the result is failure with a null
                // token, and the framework path is not tried.
                token = null;
                return false;
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                bool result = TryResolveTokenFromIntrinsicKeyClauseOld(keyIdentifierClause, out token);
                DetourTraceHelper.CallSuccess();
                return result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public bool TryResolveTokenFromIntrinsicKeyClauseOld(
            SecurityKeyIdentifierClause keyIdentifierClause, out SecurityToken token)
        {
            // The out parameter is assigned first so the quiet return below has a defined token
            // value.
            token = null;
            if (DetourHelper.NormalOldCalled())
                return false;
            OldCalledException e = new OldCalledException("AggregateSecurityHeaderTokenResolver.TryResolveTokenFromIntrinsicKeyClause");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }
    }
}
