using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

using NortaVio.Galnevo.NetDetours;

///Microsoft.InfoCards.RemoteAsymmetricSignatureFormatter
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Replaces SetKey and CreateSignature of the host's formatter, which signs with RSA only, so
    /// that a remote GOST R 34.10-2001/2012 key signs with the GOST formatter of its kind.
    /// </summary>
    class CPRemoteAsymmetricSignatureFormatter
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.RemoteAsymmetricSignatureFormatter", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static internal void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPRemoteAsymmetricSignatureFormatter));
            dh.MakeOneDetourMethod("SetKey");
            dh.MakeOneDetourMethod("CreateSignature");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        static internal IntPtr GetDetouredProcAddress()
        {
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPRemoteAsymmetricSignatureFormatter));
            return dh.GetProcAddress("CreateSignature");
        }

        /// <summary>
        /// The host's formatter for the key (its constructor sets the key through SetKey).
        /// </summary>
        static public AsymmetricSignatureFormatter ctor(AsymmetricAlgorithm key)
        {
            ConstructorInfo ctorMethod = OriginalType.GetConstructor(new Type[] { typeof(AsymmetricAlgorithm) });
            if (ctorMethod == null)
                throw new CryptographicException(
                      String.Format(Properties.Resources.Culture,
                          Properties.Resources.Cryptography_IncompatibleFramework,
                          "RemoteAsymmetricSignatureFormatter", ".ctor(AsymmetricAlgorithm)"));
            return (AsymmetricSignatureFormatter)ctorMethod.Invoke(new object[] { key });
        }

        static FieldInfo M_KeyFieldInfo
        {
            get
            {
                FieldInfo field = OriginalType.GetField("m_key", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                    throw new CryptographicException(
                          String.Format(Properties.Resources.Culture,
                              Properties.Resources.Cryptography_IncompatibleFramework,
                              "RemoteAsymmetricSignatureFormatter", "m_key"));
                return field;
            }
        }

        AsymmetricAlgorithm m_key
        {
            get { return (AsymmetricAlgorithm)M_KeyFieldInfo.GetValue(this); }
            set { M_KeyFieldInfo.SetValue(this, value); }
        }

        static bool IsGostKey(AsymmetricAlgorithm key)
        {
            return key is Gost3410 || key is Gost3410_2012_256 || key is Gost3410_2012_512;
        }

        public void SetKey(AsymmetricAlgorithm key)
        {
            DetourTraceHelper.Call();
            if (!IsGostKey(key))
            {
                DetourTraceHelper.CallIgnore();
                SetKeyOld(key);
                DetourTraceHelper.CallSuccess();
                return;
            }
            m_key = key;
            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetKeyOld(AsymmetricAlgorithm key)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return;
            }
            var ex = new NetDetours.OldCalledException(
                "RemoteAsymmetricSignatureFormatter.SetKey");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// A GOST key signs with its own hash algorithm, so the hash name the host keeps is not
        /// needed.
        /// </summary>
        public byte[] CreateSignature(byte[] rgbHash)
        {
            DetourTraceHelper.Call();
            AsymmetricAlgorithm key = m_key;
            if (!IsGostKey(key))
            {
                DetourTraceHelper.CallIgnore();
                byte[] signature = CreateSignatureOld(rgbHash);
                DetourTraceHelper.CallSuccess();
                return signature;
            }
            AsymmetricSignatureFormatter formatter;
            if (key is Gost3410)
                formatter = new GostSignatureFormatter(key);
            else if (key is Gost3410_2012_256)
                formatter = new Gost2012_256SignatureFormatter(key);
            else
                formatter = new Gost2012_512SignatureFormatter(key);
            byte[] result = formatter.CreateSignature(rgbHash);
            DetourTraceHelper.CallSuccess();
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] CreateSignatureOld(byte[] rgbHash)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new NetDetours.OldCalledException(
                "RemoteAsymmetricSignatureFormatter.CreateSignature");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
