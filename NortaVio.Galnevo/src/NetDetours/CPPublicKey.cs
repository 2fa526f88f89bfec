/*
 * Detour of PublicKey.Key: a GOST R 34.10-2001 or 2012 public key becomes the matching Gost3410,
 * Gost3410_2012_256 or Gost3410_2012_512 provider object (public key only); any other algorithm
 * goes to the framework's own getter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NortaVio.Galnevo.NetDetours
{
    internal class CPPublicKey
    {
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            new DetourHelper(typeof(PublicKey), typeof(CPPublicKey)).MakeOneDetourMethod("get_Key");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            return new DetourHelper(typeof(PublicKey), typeof(CPPublicKey)).GetProcAddress("get_Key");
        }

        /// <summary>
        /// Detoured property; this is the framework's PublicKey.
        /// </summary>
        public AsymmetricAlgorithm Key
        {
            [SecuritySafeCritical]
            get
            {
                DetourTraceHelper.Call();
                PublicKey publicKey = (PublicKey)(object)this;
                AsymmetricAlgorithm key = CreateKey(publicKey.Oid.Value, publicKey.EncodedParameters.RawData, publicKey.EncodedKeyValue.RawData);
                if (key == null)
                {
                    DetourTraceHelper.CallIgnore();
                    key = get_KeyOld();
                }
                else
                {
                    DetourTraceHelper.CallGost();
                }
                DetourTraceHelper.CallSuccess();
                return key;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining), SecurityCritical]
        public AsymmetricAlgorithm get_KeyOld()
        {
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("PublicKey.get_Key");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Ключ ГОСТ по OID алгоритма, DER параметров и DER открытого ключа; null - не ГОСТ.
        /// </summary>
        internal static AsymmetricAlgorithm CreateKey(string oid, byte[] parameters, byte[] keyValue)
        {
            AsymmetricAlgorithm key;
            CPCspAlgorithmType alg;
            switch (oid)
            {
                case "1.2.643.2.2.19":
                    key = new Gost3410CryptoServiceProvider();
                    alg = CPCspAlgorithmType.Gost2001;
                    break;
                case "1.2.643.7.1.1.1.1":
                    key = new Gost3410_2012_256CryptoServiceProvider();
                    alg = CPCspAlgorithmType.Gost2012_256;
                    break;
                case "1.2.643.7.1.1.1.2":
                    key = new Gost3410_2012_512CryptoServiceProvider();
                    alg = CPCspAlgorithmType.Gost2012_512;
                    break;
                default:
                    return null;
            }
            Gost3410CspObject cspObject = new Gost3410CspObject();
            cpAsnUtils.DecodeParameters(parameters, cspObject, alg);
            cspObject.publicKey_ = cpAsnUtils.DecodePublicKey(keyValue);
            Gost3410Parameters gostParameters = cspObject.Parameters;
            if (key is Gost3410)
                ((Gost3410)key).ImportParameters(gostParameters);
            else if (key is Gost3410_2012_256)
                ((Gost3410_2012_256)key).ImportParameters(gostParameters);
            else
                ((Gost3410_2012_512)key).ImportParameters(gostParameters);
            return key;
        }
    }
}
