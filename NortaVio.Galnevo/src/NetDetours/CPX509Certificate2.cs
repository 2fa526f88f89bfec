/*
 * Detour of X509Certificate2.PrivateKey and HasPrivateKey: for a GOST certificate the private key is
 * the one in the provider's key container that holds this certificate (KP_CERTIFICATE), looked up in
 * the user's and then the machine's containers, as a Gost3410, Gost3410_2012_256 or Gost3410_2012_512
 * provider object. Any other certificate goes to the framework's own getters.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NortaVio.Galnevo.NetDetours
{
    internal class CPX509Certificate2
    {
        private const uint CRYPT_FIRST = 1;

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper helper = new DetourHelper(typeof(X509Certificate2), typeof(CPX509Certificate2));
            helper.MakeOneDetourMethod("get_PrivateKey");
            helper.MakeOneDetourMethod("get_HasPrivateKey");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            return new DetourHelper(typeof(X509Certificate2), typeof(CPX509Certificate2)).GetProcAddress("get_PrivateKey");
        }

        /// <summary>
        /// Detoured property; this is the framework's X509Certificate2.
        /// </summary>
        public AsymmetricAlgorithm PrivateKey
        {
            [SecuritySafeCritical]
            get
            {
                DetourTraceHelper.Call();
                X509Certificate2 certificate = (X509Certificate2)(object)this;
                AsymmetricAlgorithm key;
                if (IsGost(certificate))
                {
                    DetourTraceHelper.CallGost();
                    key = FindPrivateKey(certificate);
                }
                else
                {
                    DetourTraceHelper.CallIgnore();
                    key = get_PrivateKeyOld();
                }
                DetourTraceHelper.CallSuccess();
                return key;
            }
        }

        /// <summary>
        /// Detoured property; this is the framework's X509Certificate2.
        /// </summary>
        public bool HasPrivateKey
        {
            [SecuritySafeCritical]
            get
            {
                DetourTraceHelper.Call();
                X509Certificate2 certificate = (X509Certificate2)(object)this;
                bool result;
                if (IsGost(certificate))
                {
                    DetourTraceHelper.CallGost();
                    AsymmetricAlgorithm key = FindPrivateKey(certificate);
                    result = key != null;
                    if (key != null)
                        key.Dispose();
                }
                else
                {
                    DetourTraceHelper.CallIgnore();
                    result = get_HasPrivateKeyOld();
                }
                DetourTraceHelper.CallSuccess();
                return result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining), SecurityCritical]
        public AsymmetricAlgorithm get_PrivateKeyOld()
        {
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("X509Certificate2.get_PrivateKey");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SecurityCritical]
        public bool get_HasPrivateKeyOld()
        {
            if (DetourHelper.NormalOldCalled())
                return false;
            OldCalledException ex = new OldCalledException("X509Certificate2.get_HasPrivateKey");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        private static bool IsGost(X509Certificate2 certificate)
        {
            string oid = certificate.GetKeyAlgorithm();
            return oid == "1.2.643.2.2.19" || oid == "1.2.643.7.1.1.1.1" || oid == "1.2.643.7.1.1.1.2";
        }

        /// <summary>
        /// Ключ контейнера (пользователя, затем компьютера), в котором лежит этот сертификат; null - нет такого.
        /// </summary>
        private static AsymmetricAlgorithm FindPrivateKey(X509Certificate2 certificate)
        {
            foreach (CspProviderFlags store in new[] { CspProviderFlags.NoFlags, CspProviderFlags.UseMachineKeyStore })
            {
                foreach (string container in Containers(store))
                {
                    for (int keyNumber = 1; keyNumber <= 2; keyNumber++)
                    {
                        CspParameters parameters = new CspParameters(Gost3410CspImpl.ProviderType, null, container);
                        parameters.KeyNumber = keyNumber;
                        parameters.Flags = store | CspProviderFlags.UseExistingKey;
                        if (HoldsCertificate(parameters, keyNumber, certificate))
                            return CreateKey(certificate.GetKeyAlgorithm(), parameters);
                    }
                }
            }
            return null;
        }

        private static bool HoldsCertificate(CspParameters parameters, int keyNumber, X509Certificate2 certificate)
        {
            SafeProvHandleCP prov = SafeProvHandleCP.InvalidHandle;
            if (COMCryptography.OpenCSP(parameters, 0, ref prov) != 0)
                return false;
            using (prov)
            {
                SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
                if (COMCryptography.GetUserKey(prov, keyNumber, ref key) != 0)
                    return false;
                using (key)
                {
                    byte[] stored = COMCryptography.GetContainerCertificate(key);
                    return stored != null && stored.SequenceEqual(certificate.RawData);
                }
            }
        }

        private static string[] Containers(CspProviderFlags store)
        {
            CspParameters parameters = new CspParameters(Gost3410CspImpl.ProviderType);
            parameters.Flags = store;
            var names = new System.Collections.Generic.List<string>();
            using (SafeProvHandleCP prov = CPUtils.AcquireProvHandle(parameters))
            {
                uint flags = CRYPT_FIRST;
                while (true)
                {
                    uint length = 0;
                    if (!UnsafeNativeMethods.CryptGetProvParam(prov, UnsafeNativeMethods.PP_ENUMCONTAINERS, (byte[])null, ref length, flags))
                        break;
                    byte[] name = new byte[length];
                    if (!UnsafeNativeMethods.CryptGetProvParam(prov, UnsafeNativeMethods.PP_ENUMCONTAINERS, name, ref length, flags))
                        break;
                    names.Add(Encoding.ASCII.GetString(name, 0, (int)length).TrimEnd('\0'));
                    flags = 0;
                }
            }
            return names.ToArray();
        }

        private static AsymmetricAlgorithm CreateKey(string oid, CspParameters parameters)
        {
            switch (oid)
            {
                case "1.2.643.2.2.19": return new Gost3410CryptoServiceProvider(parameters);
                case "1.2.643.7.1.1.1.1": return new Gost3410_2012_256CryptoServiceProvider(parameters);
                default: return new Gost3410_2012_512CryptoServiceProvider(parameters);
            }
        }
    }
}
