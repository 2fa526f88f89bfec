/*
 * Replaces SamlAssertion.BuildCryptoList, collecting the proof keys of the assertion's subject
 * statements in statement order while skipping repeats. Statements are read by reflection from the
 * private statements field of the running instance. Two symmetric keys count as the same when they
 * have the same class family and key size and their bytes match. For
 * CPInMemorySymmetricSecurityKey, the compared bytes are a GOST hash chosen from the subject's
 * transport URI; for other in-memory keys, they are the raw key bytes. Keys of any other kind are
 * appended without comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.IdentityModel.Properties;

namespace NortaVio.Galnevo.IdentityModel
{
    internal class CPSamlAssertion
    {
        #region Внутренние переменные и функции
        private static Object _internalSyncObject;
        private static Type _originalType;

        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    var o = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }
        #endregion

        #region Вспомогательные функции и переменные

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                bool lockTaken = false;

                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    var assembly = MasterIdentityModel.DetouredAssembly;
                    // throwOnError is true, so a missing SamlAssertion type raises an exception
                    // rather than leaving the cache null.
                    _originalType = assembly.GetType("System.IdentityModel.Tokens.SamlAssertion", true);
                    Thread.MemoryBarrier();     //добавили для совместимости с моно
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _originalType;
            }
        }
        #endregion

        #region Инициализация детоуров

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof (CPSamlAssertion));
            // Only BuildCryptoList is redirected; the framework class keeps its other members.
            detourHelper.MakeOneDetourMethod("BuildCryptoList");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPSamlAssertion));
            return detourHelper.GetProcAddress("BuildCryptoList");
        }
        #endregion

        #region детоур свойств из оригинального класса

        /// <summary>
        /// The FieldInfo is fetched again on every access; nothing is cached here.
        /// </summary>
        private static FieldInfo statementsInfo
        {
            get
            {
                return OriginalType.GetField("statements", BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        /// <summary>
        /// Read from the running instance and cast to Collection&lt;SamlStatement&gt; at each use.
        /// </summary>
        private Object m_statements
        {
            get { return statementsInfo.GetValue(this); }
        }
        #endregion

        #region Детуры методов из оригинального класса

        private ReadOnlyCollection<SecurityKey> BuildCryptoList()
        {
            DetourTraceHelper.Call();
            var cryptos = new List<SecurityKey>();
            //вызываем new ReadOnlyCollection<SecurityKey> для каждого запроса приводит к появлению мусора, однако в компоненте результат все равно возвращается в виде ReadOnlyCollection, поэтому заменить его на другой объект тоже невозможно
            for (int x = 0; x < ((Collection<SamlStatement>)this.m_statements).Count; x++)
            {
                // Statements that are not subject statements are skipped by the as cast.
                var subjectStatement = ((Collection<SamlStatement>)m_statements)[x] as SamlSubjectStatement;
                if (subjectStatement != null)
                {
                    bool isExists = false;
                    SecurityKey key = null;
                    // A subject statement without a SamlSubject leaves key null, and a null key is
                    // never added.
                    if (subjectStatement.SamlSubject != null)
                    {
                        key = subjectStatement.SamlSubject.Crypto;
                    }

                    var inMemorySymmetricSecurityKey = key as InMemorySymmetricSecurityKey;
                    if (inMemorySymmetricSecurityKey != null)
                    {
                        // The new key is compared with each key collected so far, and the loop
                        // stops at the first match.
                        for (int i = 0; i < cryptos.Count; i++)
                        {
                            // The hash comparison applies only when both keys are
                            // CPInMemorySymmetricSecurityKey with equal KeySize; other pairings
                            // fall to the raw-byte test.
                            if (cryptos[i] is CPInMemorySymmetricSecurityKey && cryptos[i].KeySize == inMemorySymmetricSecurityKey.KeySize && key is CPInMemorySymmetricSecurityKey)
                            {
                                string enc = string.Empty;
                                // The hash algorithm comes from the first key identifier clause of
                                // the subject, which must be an EncryptedKeyIdentifierClause. A
                                // non-encrypted clause throws ArgumentNullException, and an empty
                                // identifier throws Exception.
                                if (subjectStatement.SamlSubject.KeyIdentifier.Count != 0)
                                {
                                    var encKeyIdClause = subjectStatement.SamlSubject.KeyIdentifier[0] as EncryptedKeyIdentifierClause;
                                    if (encKeyIdClause != null)
                                    {
                                        enc = encKeyIdClause.EncryptionMethod;
                                    }
                                    else
                                    {
                                        throw new ArgumentNullException("EncryptedKeyIdentifierClause");
                                    }
                                }
                                else
                                {
                                    throw new Exception("EncryptedKeyIdentifierClause not found in SamlSubject");
                                }
                                string tigName = string.Empty;
                                // Maps each transport URI to its digest URI. For example,
                                // transport-gost2012-256 selects gostr34112012-256; any other URI,
                                // kw-gost included, throws CryptographicException.
                                switch (enc)
                                {
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                                        tigName = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
                                        break;
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                                        tigName = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
                                        break;
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                                        tigName = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";
                                        break;
                                    default:
                                        throw new CryptographicException(string.Format(Resources.Culture, Resources.UnsupportedCryptoAlgorithm, enc));
                                }
                                // Both keys are hashed with the same digest URI, so their outputs
                                // can be compared position by position.
                                byte[] sKeyA = ((CPInMemorySymmetricSecurityKey)cryptos[i]).GetSymmetricKeyHash(tigName);
                                byte[] sKeyB = ((CPInMemorySymmetricSecurityKey)inMemorySymmetricSecurityKey).GetSymmetricKeyHash(tigName);

                                // j ends at sKeyA.Length only when no byte differs. For example,
                                // A={1,2,3} against B={1,2,3} gives j=3 and a match, while against
                                // B={1,9,3} the loop breaks at j=1.
                                int j = 0;
                                for (j = 0; j < sKeyA.Length; ++j)
                                {
                                    if (sKeyA[j] != sKeyB[j])
                                        break;
                                }
                                isExists = j == sKeyA.Length;
                            }
                            else if (cryptos[i] is InMemorySymmetricSecurityKey && cryptos[i].KeySize == inMemorySymmetricSecurityKey.KeySize && key is InMemorySymmetricSecurityKey)
                            {
                                // Plain in-memory keys of equal size are compared on their raw key
                                // bytes using the same prefix loop.
                                byte[] sKeyA = ((InMemorySymmetricSecurityKey)cryptos[i]).GetSymmetricKey();
                                byte[] sKeyB = inMemorySymmetricSecurityKey.GetSymmetricKey();

                                int j = 0;
                                for (j = 0; j < sKeyA.Length; ++j)
                                {
                                    if (sKeyA[j] != sKeyB[j])
                                        break;
                                }
                                isExists = j == sKeyA.Length;
                            }
                            if (isExists)
                                break;
                        }
                    }
                    // Only keys with no earlier match are appended, so the first occurrence of a
                    // repeated key is the one kept.
                    if (!isExists && key != null)
                        cryptos.Add(key);
                }
            }
            DetourTraceHelper.CallSuccess();
            // AsReadOnly wraps the list without copying it into a new collection.
            return cryptos.AsReadOnly();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private ReadOnlyCollection<SecurityKey> BuildCryptoListOld()
        {
            // When DetourHelper.NormalOldCalled reports true this returns null; otherwise the call
            // is traced as critical and OldCalledException is thrown.
            if (DetourHelper.NormalOldCalled())
                return null;

            var oce = new OldCalledException("BuildCryptoList");
            DetourTraceHelper.CriticalOldCalled(oce);
            throw oce;
        }
        #endregion
    }
}
