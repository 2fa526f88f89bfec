/*
 * Replaces the framework SymmetricSecurityProtocol's CreateWrappedKeyToken. Under one of the three
 * GOST algorithm suites, the wrapped-key token gets a fresh GOST 28147 key, encrypted with the
 * GOST public key of the wrapping token. InitDetours registers the replacement by method name
 * through DetourHelper, and any other suite is handed to CreateWrappedKeyTokenOld. The replacement
 * reads the outgoing suite through the protocol's non-public Factory getter, wrapped in
 * CPSymmetricSecurityProtocolFactory.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Resources = NortaVio.Galnevo.ServiceModel.Properties.Resources;
using System.IdentityModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using NortaVio.Galnevo.Xml;
using NortaVio.Galnevo.NetDetours;

//System.ServiceModel.Security.SymmetricSecurityProtocol
namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSymmetricSecurityProtocol
    {
        private static object _internalSyncObject;
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }
  
        internal static Type OriginalType
        {
            get
            {
                if ((Type)null != _originalType)
                    return _originalType;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    var asm = MasterServiceModel.DetouredAssembly;
                    _originalType = asm.GetType("System.ServiceModel.Security.SymmetricSecurityProtocol", true);
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        private static System.Type _originalType;


        /// <summary>
        /// Pairs the framework type with this class and links the method named
        /// CreateWrappedKeyToken in both, so the private replacement below must keep that exact
        /// name.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var detourHelper =
                new DetourHelper(OriginalType, typeof(CPSymmetricSecurityProtocol));

            detourHelper.MakeOneDetourMethod("CreateWrappedKeyToken");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();

        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // A new DetourHelper is built on each call; nothing is cached between this method and
            // InitDetours.
            var detourHelper =
                new DetourHelper(OriginalType, typeof(CPSymmetricSecurityProtocol));
            return detourHelper.GetProcAddress("CreateWrappedKeyToken");
        }

        private static MethodInfo _factoryMethod;
        private static MethodInfo FactoryMethod
        {
            get
            {
                if ((MethodInfo)null != _factoryMethod)
                    return _factoryMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // The getter is non-public on the framework type, so the binding flags must
                    // include NonPublic as well as Instance.
                    _factoryMethod = OriginalType.GetMethod("get_Factory", BindingFlags.Instance | BindingFlags.NonPublic);
                    if ((MethodInfo)null == _factoryMethod)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "SymmetricSecurityProtocol",
                                                                       "get_Factory()"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }

                return _factoryMethod;
            }
        }

        /// <summary>
        /// Invokes the getter directly on this, so it succeeds only when this is an instance of
        /// OriginalType, as it is when the method runs in place of the framework one. Otherwise
        /// reflection throws TargetException. Each read builds a new wrapper.
        /// </summary>
        private CPSymmetricSecurityProtocolFactory Factory
        {
            get
            {
                return
                    new CPSymmetricSecurityProtocolFactory(((object)(FactoryMethod.Invoke(this, new object[] { }))));
            }
        }

      
        //internal virtual WrappedKeySecurityToken CreateWrappedKeyToken(SecurityToken wrappingToken, SecurityTokenParameters wrappingTokenParameters, SecurityTokenReferenceStyle wrappingTokenReferenceStyle)
        [SecuritySafeCritical]
        private WrappedKeySecurityToken CreateWrappedKeyToken(SecurityToken wrappingToken, SecurityTokenParameters wrappingTokenParameters, SecurityTokenReferenceStyle wrappingTokenReferenceStyle)
        {
            DetourTraceHelper.Call();
            var factory1 = Factory;

            // Suites are compared by reference to the three GOST suite instances. A suite object
            // with the same algorithms but a different identity still takes the framework path
            // through CreateWrappedKeyTokenOld.
            SecurityAlgorithmSuite algorithmSuite = factory1.OutgoingAlgorithmSuite;
            if ((object)algorithmSuite != (object)GostAlgorithmSuite.BasicGost &&
               (object)algorithmSuite != (object)Gost2012_256AlgorithmSuite.BasicGost &&
               (object)algorithmSuite != (object)Gost2012_512AlgorithmSuite.BasicGost)
            {
                DetourTraceHelper.CallIgnore();
                var r = CreateWrappedKeyTokenOld(wrappingToken, wrappingTokenParameters, wrappingTokenReferenceStyle);
                DetourTraceHelper.CallSuccess();
                return r;
            }
            // Fresh random session key for each token; the same algorithm object is handed to the
            // returned token together with its wrapped bytes.
            Gost28147 symmetricAlgorithm = Gost28147.Create();
            symmetricAlgorithm.GenerateKey();
            string id = CPSecurityUtils.GenerateId();
            // The key-wrap URI comes from the suite. It drives both the key search below and the
            // switch that picks the GOST public-key class.
            string algorithm = algorithmSuite.DefaultAsymmetricKeyWrapAlgorithm;
            CPSecurityTokenParameters tokenParameters = new CPSecurityTokenParameters(wrappingTokenParameters);
            // The wrapping token's reference, in the requested style, becomes the only clause of
            // the identifier given to the new token.
            SecurityKeyIdentifierClause wrappingTokenReference = tokenParameters.CreateKeyIdentifierClause(wrappingToken, wrappingTokenReferenceStyle);
            SecurityKeyIdentifier securityKeyIdentifier = new SecurityKeyIdentifier();
            securityKeyIdentifier.Add(wrappingTokenReference);
            SecurityKey securityKey = null;
            // The first key of the wrapping token that supports the wrap algorithm wins. A null or
            // empty key list leaves securityKey null, which leads to the argument exception below.
            if (wrappingToken.SecurityKeys != null)
            {
                for (int index = 0; index < wrappingToken.SecurityKeys.Count; ++index)
                {
                    if (wrappingToken.SecurityKeys[index].IsSupportedAlgorithm(algorithm))
                    {
                        securityKey = wrappingToken.SecurityKeys[index];
                        break;
                    }
                }
            }
            if (securityKey == null)
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgument(CPSR.GetString("CannotFindMatchingCrypto", (object)algorithm));
            // Direct cast: a supporting key that is not an X509AsymmetricSecurityKey raises
            // InvalidCastException rather than the matching-crypto error.
            X509AsymmetricSecurityKey asymmetricSecurityKey = (X509AsymmetricSecurityKey)securityKey;
            byte[] wrappedKey;
            // Each URI maps to one GOST public-key class. GetAsymmetricAlgorithm with false asks
            // for the public key, and a key of another class makes the cast throw
            // InvalidCastException. Any other URI throws a CryptographicException naming the
            // algorithm.
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                    wrappedKey = CPEncryptedXml.EncryptKey(symmetricAlgorithm, (Gost3410)asymmetricSecurityKey.GetAsymmetricAlgorithm(algorithm, false));
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                    wrappedKey = CPEncryptedXml.EncryptKey(symmetricAlgorithm, (Gost3410_2012_256)asymmetricSecurityKey.GetAsymmetricAlgorithm(algorithm, false));
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                    wrappedKey = CPEncryptedXml.EncryptKey(symmetricAlgorithm, (Gost3410_2012_512)asymmetricSecurityKey.GetAsymmetricAlgorithm(algorithm, false));
                    break;
                default:
                    throw new CryptographicException(string.Format(Properties.Resources.Culture, Properties.Resources.UnsupportedCryptoAlgorithm, new object[]
      {
        (object) algorithm
      }));
            }
            CPWrappedKeySecurityToken r1 = new CPWrappedKeySecurityToken(id, symmetricAlgorithm, algorithm, wrappingToken, securityKeyIdentifier, wrappedKey);
            DetourTraceHelper.CallSuccess();
            return r1;
        }

        /// <summary>
        /// Fallback target for non-GOST suites. When its own body runs, it returns null only if
        /// DetourHelper.NormalOldCalled() reports true; otherwise it traces and throws
        /// OldCalledException. NoInlining keeps it a distinct call.
        /// </summary>
        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WrappedKeySecurityToken CreateWrappedKeyTokenOld(SecurityToken wrappingToken, SecurityTokenParameters wrappingTokenParameters, SecurityTokenReferenceStyle wrappingTokenReferenceStyle)
        {
            if (DetourHelper.NormalOldCalled())
                return (null);
            var eg = new OldCalledException("SymmetricSecurityProtocol.CreateWrappedKeyToken");
            DetourTraceHelper.CriticalOldCalled(eg);
            throw eg;
        }

    }
}
