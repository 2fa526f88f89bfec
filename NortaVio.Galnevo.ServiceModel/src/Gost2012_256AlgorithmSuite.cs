/*
 * Supplies a WCF SecurityAlgorithmSuite whose defaults and checks accept only GOST R
 * 34.10/34.11-2012 (256-bit) and GOST 28147 algorithm URIs, exposed as one lazily created shared
 * instance. For key derivation it also redirects four non-public SecurityAlgorithmSuite methods
 * through DetourHelper. For each method, a Src getter finds the framework overload by reflection,
 * a Dst getter finds the matching replacement here, and an Old getter finds its stub. The Src
 * getters record in the shared usingFramework3 flag whether the framework overload takes one or
 * two parameters. The Dst and Old getters read that flag, so each Src lookup must run before the
 * Dst and Old lookups that follow it.
 */
using System;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using DiagnosticUtility = NortaVio.Galnevo.ServiceModel.CPDiagnosticUtility;
using Resources = NortaVio.Galnevo.ServiceModel.Properties.Resources;


namespace NortaVio.Galnevo.ServiceModel
{
	/// <summary>
	/// Every Is*Supported override compares against a single fixed value, so the suite accepts
	/// exactly one algorithm per role and one key size for each of the symmetric and asymmetric
	/// cases.
	/// </summary>
	public class Gost2012_256AlgorithmSuite : SecurityAlgorithmSuite
	{
		internal const string Name = "BasicGost2012_256";

		/// <summary>
		/// Holds the result of the latest Src lookup: true when the framework overload takes only a
		/// SecurityToken, false when it also takes the SecureConversationVersion parameter. The Dst
		/// and Old getters read it to pick the one- or two-parameter overload in this class.
		/// </summary>
		private static bool usingFramework3 = false;

		/// <summary>
		/// Created lazily without a lock. If two threads race, each may allocate an object, but
		/// CompareExchange publishes only the first, and both return the field, so every caller
		/// locks on the same object.
		/// </summary>
		private static object InternalSyncObject
		{
			get
			{
				if (_internalSyncObject != null)
					return _internalSyncObject;
				object o = new object();
				Interlocked.CompareExchange(ref _internalSyncObject, o, null);
				return _internalSyncObject;
			}
		}

		/// <summary>
		/// The framework base type whose non-public instance methods are looked up by name as
		/// detour sources.
		/// </summary>
		internal static Type OriginalType
		{
			get { return typeof(SecurityAlgorithmSuite); }
		}

		private static object _internalSyncObject;
		private static SecurityAlgorithmSuite _basicGost;

		/// <summary>
		/// Uses the same lock-free lazy pattern as InternalSyncObject. Under a race a second suite
		/// may be constructed and then dropped, but all callers get the instance stored first.
		/// </summary>
		public static SecurityAlgorithmSuite BasicGost
		{
			get
			{
				if (_basicGost != null)
					return _basicGost;
				SecurityAlgorithmSuite ret = new Gost2012_256AlgorithmSuite();
				Interlocked.CompareExchange(ref _basicGost, ret, null);
				return _basicGost;
			}
		}

		#region GetKeyDerivationAlgorithm

		#region Detours

		/// <summary>
		/// Installs four redirections: signature derivation algorithm and length, then encryption
		/// derivation algorithm and length. C# evaluates the arguments left to right, so in each
		/// call the Src getter sets usingFramework3 before the Dst and Old getters read it.
		/// </summary>
		[SecurityCritical]
		internal static void InitDetours()
		{
			DetourTraceHelper.InfoInitDetourAssemblyStart();

			// Arguments are passed in this order: framework method, replacement in this class, and
			// the stub of the same arity named with the Old suffix.
			DetourHelper.MakeOneDetourMethod(SrcGetSignatureKeyDerivationAlgorithm,
				DstGetSignatureKeyDerivationAlgorithm,
				OldGetSignatureKeyDerivationAlgorithm);
			DetourHelper.MakeOneDetourMethod(SrcGetSignatureKeyDerivationLength,
				DstGetSignatureKeyDerivationLength,
				OldGetSignatureKeyDerivationLength);
			DetourHelper.MakeOneDetourMethod(SrcGetEncryptionKeyDerivationAlgorithm,
				DstGetEncryptionKeyDerivationAlgorithm,
				OldGetEncryptionKeyDerivationAlgorithm);
			DetourHelper.MakeOneDetourMethod(SrcGetEncryptionKeyDerivationLength,
				DstGetEncryptionKeyDerivationLength,
				OldGetEncryptionKeyDerivationLength);

			DetourTraceHelper.InfoInitDetourAssemblySuccess();
		}

		/// <summary>
		/// Returns whatever DetourHelper.GetProcAddress gives for the framework's
		/// GetSignatureKeyDerivationAlgorithm. Reading that property can trigger its reflection
		/// lookup and can throw CryptographicException.
		/// </summary>
		[SecurityCritical]
		internal static IntPtr GetDetouredProcAddress()
		{
			return DetourHelper.GetProcAddress(SrcGetSignatureKeyDerivationAlgorithm);
		}

		#endregion



		#region GetSignatureKeyDerivationAlgorithm

		#region SrcGetSignatureKeyDerivationAlgorithm

		private static MethodInfo _srcGetSignatureKeyDerivationAlgorithm;

		/// <summary>
		/// Looks up the framework method once and caches it. The one-parameter signature is tried
		/// first; if it is absent, the two-parameter signature is tried. This getter sets
		/// usingFramework3 to match whichever signature was found.
		/// </summary>
		private static MethodInfo SrcGetSignatureKeyDerivationAlgorithm
		{
			get
			{
				if (_srcGetSignatureKeyDerivationAlgorithm != null)
					return _srcGetSignatureKeyDerivationAlgorithm;
				// Tells the finally block whether Monitor.Enter actually acquired the lock, so
				// Exit is called only in that case.
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					// Binds exactly to an instance non-public method taking one SecurityToken.
					// GetMethod returns null rather than throwing when no such overload exists.
					_srcGetSignatureKeyDerivationAlgorithm =
							OriginalType.GetMethod(
									"GetSignatureKeyDerivationAlgorithm",
									BindingFlags.Instance | BindingFlags.NonPublic,
									Type.DefaultBinder,
									new[] { typeof(SecurityToken) },
									null);
					// Set before the result is checked. It is cleared again below if the
					// one-parameter lookup failed.
					usingFramework3 = true;
					if (_srcGetSignatureKeyDerivationAlgorithm == null)
					{
						try
						{
							// Assembly.GetType with throwOnError false returns null when
							// SecureConversationVersion is absent. A null entry in the types array
							// then makes GetMethod throw ArgumentNullException, which the catch
							// below absorbs, leaving the field null.
							_srcGetSignatureKeyDerivationAlgorithm =
									OriginalType.GetMethod(
											"GetSignatureKeyDerivationAlgorithm",
											BindingFlags.Instance | BindingFlags.NonPublic,
											Type.DefaultBinder,
											new[]
											{
												typeof (SecurityToken),
												OriginalType.Assembly.GetType("System.ServiceModel.Security." +
																						"SecureConversationVersion",
																						false)
											},
											null);
						}
						catch (ArgumentNullException)
						{
							// необходимые типы не нашлись, а точнее их не было
						}
						// Cleared whether or not the two-parameter lookup succeeded. A failed
						// lookup is handled by the null check that follows.
						usingFramework3 = false;
					}
					// Neither signature matched, so the framework is incompatible. The field stays
					// null and the next read repeats the lookup.
					if (_srcGetSignatureKeyDerivationAlgorithm == null)
						throw new CryptographicException(
								string.Format(
										Resources.Culture, Resources.Cryptography_IncompatibleFramework,
										"Gost2012_256AlgorithmSuite",
										"GetSignatureKeyDerivationAlgorithm src"));
					// A full fence, so the cached MethodInfo is visible to other threads that take
					// the unlocked fast path above.
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _srcGetSignatureKeyDerivationAlgorithm;
			}
		}
		#endregion

		#region DstGetSignatureKeyDerivationAlgorithm

		private static MethodInfo _dstGetSignatureKeyDerivationAlgorithm;

		/// <summary>
		/// Picks the replacement overload in this class to match the framework signature. The
		/// two-parameter form declares object in place of SecureConversationVersion, so the types
		/// still line up by position.
		/// </summary>
		private static MethodInfo DstGetSignatureKeyDerivationAlgorithm
		{
			get
			{
				if (_dstGetSignatureKeyDerivationAlgorithm != null)
					return _dstGetSignatureKeyDerivationAlgorithm;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					// A false flag means the framework method takes two parameters, so the
					// (SecurityToken, object) replacement is chosen.
					if (!usingFramework3)
						_dstGetSignatureKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationAlgorithm", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)}, null);
					else
						_dstGetSignatureKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationAlgorithm",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_dstGetSignatureKeyDerivationAlgorithm == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetSignatureKeyDerivationAlgorithm dst"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _dstGetSignatureKeyDerivationAlgorithm;
			}
		}
		#endregion
	
		#region OldGetSignatureKeyDerivationAlgorithm

		private static MethodInfo _oldGetSignatureKeyDerivationAlgorithm;

		/// <summary>
		/// Finds the stub overload of the same arity as the replacement, using the flag in the same
		/// way as the Dst getter.
		/// </summary>
		private static MethodInfo OldGetSignatureKeyDerivationAlgorithm
		{
			get
			{
				if (_oldGetSignatureKeyDerivationAlgorithm != null)
					return _oldGetSignatureKeyDerivationAlgorithm;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_oldGetSignatureKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationAlgorithmOld", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)},
								null);
					else
						_oldGetSignatureKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationAlgorithmOld",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_oldGetSignatureKeyDerivationAlgorithm == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetSignatureKeyDerivationAlgorithm old"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _oldGetSignatureKeyDerivationAlgorithm;
			}
		}
		#endregion

		/// <summary>
		/// Replacement for the one-parameter framework method. For this suite it always returns the
		/// P_SHA1 derivation URI. Suites of any other type are passed to the matching Old method.
		/// </summary>
		[SecuritySafeCritical]
		internal string GetSignatureKeyDerivationAlgorithm(SecurityToken token)
		{
			DetourTraceHelper.Call();
			// Once the redirection is installed, any SecurityAlgorithmSuite instance can arrive
			// here as this. The cast separates this suite and its subclasses from every other
			// suite.
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetSignatureKeyDerivationAlgorithmOld(token);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			// The null check runs only for this suite. Other suites pass a null token on to the
			// Old path unchanged.
			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			// Records in CPSecurityUtils that the 2012-256 derivation is in use, before returning
			// the P_SHA1 URI.
			CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded =
				GostKeyDerivationAlgorithmDetour.Gost2012_256;

			var ret = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1";

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		/// <summary>
		/// NoInlining keeps every call to this stub a real call, so callers reach the method object
		/// itself rather than a copy of its body.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal string GetSignatureKeyDerivationAlgorithmOld(SecurityToken token)
		{
#pragma warning disable 162
			// Returns null only when DetourHelper.NormalOldCalled reports true. Otherwise the stub
			// logs and throws OldCalledException.
			if (DetourHelper.NormalOldCalled())
				return null;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationAlgorithm");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}

		/// <summary>
		/// Two-parameter replacement. The version argument is used only when forwarding non-GOST
		/// suites. For this suite the result depends on whether the token supports the GOST
		/// derivation URI.
		/// </summary>
		[SecuritySafeCritical]
		internal string GetSignatureKeyDerivationAlgorithm(SecurityToken token, object version)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetSignatureKeyDerivationAlgorithmOld(token, version);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			var smimeDerived = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256";
			string ret;
			// Example: if IsSupportedAlgorithm accepts the token, the GOST URI is returned and the
			// CPSecurityUtils setting is written. If it rejects the token, null is returned and
			// the setting is left as it was.
			if (CPSecurityUtils.IsSupportedAlgorithm(smimeDerived, token))
			{
				ret = smimeDerived;
				CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded =
					GostKeyDerivationAlgorithmDetour.Gost2012_256;
			}
			else
				ret = null;

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		/// <summary>
		/// Two-parameter stub that behaves like the one-parameter stub above: it returns null under
		/// NormalOldCalled and otherwise throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal string GetSignatureKeyDerivationAlgorithmOld(SecurityToken token, object version)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return null;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationAlgorithm");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}
		#endregion

		#region GetSignatureKeyDerivationLength
		#region SrcGetSignatureKeyDerivationLength
		private static MethodInfo _srcGetSignatureKeyDerivationLength;

		/// <summary>
		/// Unlike the algorithm getters, this one tries the two-parameter signature first and the
		/// one-parameter signature second. It clears usingFramework3 and sets it only when the second
		/// lookup succeeds.
		/// </summary>
		private static MethodInfo SrcGetSignatureKeyDerivationLength
		{
			get
			{
				if (_srcGetSignatureKeyDerivationLength != null)
					return _srcGetSignatureKeyDerivationLength;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);
					// Cleared before any lookup, so it stays false if the two-parameter overload
					// is found here.
					usingFramework3 = false;

					try
					{
						// A null binder means the default binder. A null SecureConversationVersion
						// type makes this call throw ArgumentNullException, which the catch
						// absorbs.
						_srcGetSignatureKeyDerivationLength =
							OriginalType.GetMethod(
								"GetSignatureKeyDerivationLength",
								BindingFlags.NonPublic | BindingFlags.Instance,
								null,
                                new[] {
                                    typeof(SecurityToken),
                                    OriginalType.Assembly.GetType("System.ServiceModel.Security." +
                                    "SecureConversationVersion", false)
                                },
								null);
					}
					catch (ArgumentNullException)
					{
						// необходимые типы не нашлись, а точнее их не было
					}

					if (_srcGetSignatureKeyDerivationLength == null)
					{
						_srcGetSignatureKeyDerivationLength =
                            OriginalType.GetMethod(
                                    "GetSignatureKeyDerivationLength",
                                    BindingFlags.NonPublic | BindingFlags.Instance,
                                    null,
                                    new[] { typeof(SecurityToken) },
                                    null);
						usingFramework3 = true;
					}
					if (_srcGetSignatureKeyDerivationLength == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetSignatureKeyDerivationLength"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _srcGetSignatureKeyDerivationLength;
			}
		}
		#endregion

		#region DstGetSignatureKeyDerivationLength
		private static MethodInfo _dstGetSignatureKeyDerivationLength;

		/// <summary>
		/// Uses the same selection as the other Dst getters, driven by the flag
		/// SrcGetSignatureKeyDerivationLength just set.
		/// </summary>
		private static MethodInfo DstGetSignatureKeyDerivationLength
		{
			get
			{
				if (_dstGetSignatureKeyDerivationLength != null)
					return _dstGetSignatureKeyDerivationLength;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_dstGetSignatureKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationLength", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)}, null);
					else
						_dstGetSignatureKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationLength",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_dstGetSignatureKeyDerivationLength == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetSignatureKeyDerivationLength"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _dstGetSignatureKeyDerivationLength;
			}
		}
		#endregion

		#region OldGetSignatureKeyDerivationLength

		private static MethodInfo _oldGetSignatureKeyDerivationLength;

		/// <summary>
		/// Locates the length stub whose parameter count matches the flag.
		/// </summary>
		private static MethodInfo OldGetSignatureKeyDerivationLength
		{
			get
			{
				if (_oldGetSignatureKeyDerivationLength != null)
					return _oldGetSignatureKeyDerivationLength;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_oldGetSignatureKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationLengthOld", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)}, null);
					else
						_oldGetSignatureKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetSignatureKeyDerivationLengthOld",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_oldGetSignatureKeyDerivationLength == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetSignatureKeyDerivationLength"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _oldGetSignatureKeyDerivationLength;
			}
		}
		#endregion

		/// <summary>
		/// Returns the signature derivation key length in bytes for this suite. It returns 0 when
		/// the token does not support the GOST derivation URI. Other suites are forwarded to the
		/// Old stub.
		/// </summary>
		[SecuritySafeCritical]
		internal int GetSignatureKeyDerivationLength(SecurityToken token, object version)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetSignatureKeyDerivationLengthOld(token, version);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			// Unsupported tokens return 0 without reaching the CallSuccess trace below.
			if (!CPSecurityUtils.IsSupportedAlgorithm(
					"urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256", token))
				return 0;

			// The bit length must divide evenly into bytes. For example, 260 would throw
			// ArgumentException with the Psha1KeyLengthInvalid message.
			if (DefaultSignatureKeyDerivationLength % 8 != 0)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperError(
					new ArgumentException(
						CPSR.GetString("Psha1KeyLengthInvalid", DefaultSignatureKeyDerivationLength)));

			// With the defaults, DefaultSignatureKeyDerivationLength is DefaultSymmetricKeyLength
			// = 256 bits, and 256 / 8 = 32 bytes.
			var ret = DefaultSignatureKeyDerivationLength / 8;

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		/// <summary>
		/// Stub returning 0 under NormalOldCalled and otherwise throwing OldCalledException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal int GetSignatureKeyDerivationLengthOld(SecurityToken token, object version)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return 0;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationLength");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}

		/// <summary>
		/// Same computation as the two-parameter overload: 0 for an unsupported token, otherwise
		/// 256 / 8 = 32 by default.
		/// </summary>
		[SecuritySafeCritical]
		internal int GetSignatureKeyDerivationLength(SecurityToken token)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetSignatureKeyDerivationLengthOld(token);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			if (!CPSecurityUtils.IsSupportedAlgorithm(
					"urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256", token))
				return 0;

			if (DefaultSignatureKeyDerivationLength % 8 != 0)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperError(
					new ArgumentException(
						CPSR.GetString("Psha1KeyLengthInvalid", DefaultSignatureKeyDerivationLength)));

			var ret = DefaultSignatureKeyDerivationLength / 8;

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal int GetSignatureKeyDerivationLengthOld(SecurityToken token)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return 0;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationLength");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}
		#endregion

		#region GetEncryptionKeyDerivationAlgorithm
		#region SrcGetEncryptionKeyDerivationAlgorithm
		private static MethodInfo _srcGetEncryptionKeyDerivationAlgorithm;

		/// <summary>
		/// Follows the same order as the signature algorithm lookup: one parameter first, then two,
		/// with the flag set to match.
		/// </summary>
		private static MethodInfo SrcGetEncryptionKeyDerivationAlgorithm
		{
			get
			{
				if (_srcGetEncryptionKeyDerivationAlgorithm != null)
					return _srcGetEncryptionKeyDerivationAlgorithm;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					_srcGetEncryptionKeyDerivationAlgorithm =
						OriginalType.GetMethod(
							"GetEncryptionKeyDerivationAlgorithm",
							BindingFlags.Instance | BindingFlags.NonPublic,
							Type.DefaultBinder,
							new[]
							{
								typeof (SecurityToken)
							},
							null);
					// Provisionally marks the one-parameter form. It is cleared below if that
					// lookup returned null.
					usingFramework3 = true;
					if (_srcGetEncryptionKeyDerivationAlgorithm == null)
					{
						try
						{
							_srcGetEncryptionKeyDerivationAlgorithm =
								OriginalType.GetMethod(
									"GetEncryptionKeyDerivationAlgorithm",
									BindingFlags.Instance | BindingFlags.NonPublic,
									Type.DefaultBinder,
									new[]
									{
										typeof (SecurityToken),
										OriginalType.Assembly.GetType("System.ServiceModel.Security." +
											"SecureConversationVersion", false)
									},
									null);
						}
						catch (ArgumentNullException)
						{
							// необходимые типы не нашлись, а точнее их не было
						}
						usingFramework3 = false;
					}
					if (_srcGetEncryptionKeyDerivationAlgorithm == null)
						throw new CryptographicException(
							string.Format(
								Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetEncryptionKeyDerivationAlgorithm src"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _srcGetEncryptionKeyDerivationAlgorithm;
			}
		}
		#endregion

		#region DstGetEncryptionKeyDerivationAlgorithm
		private static MethodInfo _dstGetEncryptionKeyDerivationAlgorithm;

		/// <summary>
		/// Picks this class's encryption algorithm replacement whose arity matches the flag.
		/// </summary>
		private static MethodInfo DstGetEncryptionKeyDerivationAlgorithm
		{
			get
			{
				if (_dstGetEncryptionKeyDerivationAlgorithm != null)
					return _dstGetEncryptionKeyDerivationAlgorithm;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_dstGetEncryptionKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationAlgorithm", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)}, null);
					else
						_dstGetEncryptionKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationAlgorithm",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_dstGetEncryptionKeyDerivationAlgorithm == null)
						throw new CryptographicException(
							string.Format(
								Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetEncryptionKeyDerivationAlgorithm dst"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _dstGetEncryptionKeyDerivationAlgorithm;
			}
		}
		#endregion
	
		#region OldGetEncryptionKeyDerivationAlgorithm
		private static MethodInfo _oldGetEncryptionKeyDerivationAlgorithm;

		/// <summary>
		/// Finds the encryption algorithm stub of matching arity.
		/// </summary>
		private static MethodInfo OldGetEncryptionKeyDerivationAlgorithm
		{
			get
			{
				if (_oldGetEncryptionKeyDerivationAlgorithm != null)
					return _oldGetEncryptionKeyDerivationAlgorithm;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_oldGetEncryptionKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationAlgorithmOld", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)},
								null);
					else
						_oldGetEncryptionKeyDerivationAlgorithm =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationAlgorithmOld",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_oldGetEncryptionKeyDerivationAlgorithm == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetEncryptionKeyDerivationAlgorithm old"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _oldGetEncryptionKeyDerivationAlgorithm;
			}
		}
		#endregion

		/// <summary>
		/// Returns the GOST derivation URI when the token supports it, and null otherwise. Only the
		/// supported case writes the CPSecurityUtils setting.
		/// </summary>
		[SecurityCritical]
		internal string GetEncryptionKeyDerivationAlgorithm(SecurityToken token, object version)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetEncryptionKeyDerivationAlgorithmOld(token, version);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			var smimeDerived = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256";
			string ret;
			if (CPSecurityUtils.IsSupportedAlgorithm(smimeDerived, token))
			{
				ret = smimeDerived;
				CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded =
					GostKeyDerivationAlgorithmDetour.Gost2012_256;
			}
			else
				ret = null;

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal string GetEncryptionKeyDerivationAlgorithmOld(SecurityToken token, object version)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return null;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationAlgorithm");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}

		/// <summary>
		/// Unlike its signature counterpart, this overload does no null check on the token and does
		/// not write the CPSecurityUtils setting. For this suite it always returns P_SHA1.
		/// </summary>
		[SecurityCritical]
		internal string GetEncryptionKeyDerivationAlgorithm(SecurityToken token)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetEncryptionKeyDerivationAlgorithmOld(token);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			var ret = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1";

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal string GetEncryptionKeyDerivationAlgorithmOld(SecurityToken token)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return null;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationAlgorithm");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}
		#endregion

		#region GetEncryptionKeyDerivationLength
		#region SrcGetEncryptionKeyDerivationLength
		private static MethodInfo _srcGetEncryptionKeyDerivationLength;

		/// <summary>
		/// Tries one parameter, then two. Here the flag is cleared only when the two-parameter
		/// GetMethod call completes without throwing.
		/// </summary>
		private static MethodInfo SrcGetEncryptionKeyDerivationLength
		{
			get
			{
				if (_srcGetEncryptionKeyDerivationLength != null)
					return _srcGetEncryptionKeyDerivationLength;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					_srcGetEncryptionKeyDerivationLength =
						OriginalType.GetMethod(
							"GetEncryptionKeyDerivationLength",
							BindingFlags.Instance | BindingFlags.NonPublic,
							Type.DefaultBinder,
							new[]
							{
								typeof (SecurityToken)
							},
							null);
					usingFramework3 = true;
					if (_srcGetEncryptionKeyDerivationLength == null)
					{
						try
						{
							_srcGetEncryptionKeyDerivationLength =
								OriginalType.GetMethod(
									"GetEncryptionKeyDerivationLength",
									BindingFlags.Instance | BindingFlags.NonPublic,
									Type.DefaultBinder,
									new[]
									{
										typeof (SecurityToken),
										OriginalType.Assembly.GetType("System.ServiceModel.Security." +
											"SecureConversationVersion", false)
									},
									null);
							// Skipped if GetMethod throws ArgumentNullException, in which case the
							// flag keeps the true value set above.
							usingFramework3 = false;
						}
						catch (ArgumentNullException)
						{
							// необходимые типы не нашлись, а точнее их не было
						}
					}
					if (_srcGetEncryptionKeyDerivationLength == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetEncryptionKeyDerivationLength src"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _srcGetEncryptionKeyDerivationLength;
			}
		}
		#endregion

		#region DstGetEncryptionKeyDerivationLength
		private static MethodInfo _dstGetEncryptionKeyDerivationLength;

		/// <summary>
		/// Selects the encryption length replacement by the flag just set by the Src getter.
		/// </summary>
		private static MethodInfo DstGetEncryptionKeyDerivationLength
		{
			get
			{
				if (_dstGetEncryptionKeyDerivationLength != null)
					return _dstGetEncryptionKeyDerivationLength;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_dstGetEncryptionKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationLength", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)}, null);
					else
						_dstGetEncryptionKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationLength",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_dstGetEncryptionKeyDerivationLength == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetEncryptionKeyDerivationLength dst"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _dstGetEncryptionKeyDerivationLength;
			}
		}
		#endregion

		#region OldGetEncryptionKeyDerivationLength

		private static MethodInfo _oldGetEncryptionKeyDerivationLength;

		/// <summary>
		/// Selects the encryption length stub of matching arity.
		/// </summary>
		private static MethodInfo OldGetEncryptionKeyDerivationLength
		{
			get
			{
				if (_oldGetEncryptionKeyDerivationLength != null)
					return _oldGetEncryptionKeyDerivationLength;
				bool take = false;
				try
				{
					Monitor.Enter(InternalSyncObject, ref take);

					if (!usingFramework3)
						_oldGetEncryptionKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationLengthOld", BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken), typeof (object)}, null);
					else
						_oldGetEncryptionKeyDerivationLength =
							typeof (Gost2012_256AlgorithmSuite).GetMethod(
								"GetEncryptionKeyDerivationLengthOld",
								BindingFlags.Instance | BindingFlags.NonPublic,
								Type.DefaultBinder,
								new[] {typeof (SecurityToken)}, null);
					if (_oldGetEncryptionKeyDerivationLength == null)
						throw new CryptographicException(
							string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
								"Gost2012_256AlgorithmSuite",
								"GetEncryptionKeyDerivationLength old"));
					Thread.MemoryBarrier();
				}
				finally
				{
					if (take)
						Monitor.Exit(InternalSyncObject);
				}
				return _oldGetEncryptionKeyDerivationLength;
			}
		}
		#endregion

		/// <summary>
		/// Encryption counterpart of the signature length method. It returns 0 for an unsupported
		/// token, otherwise DefaultEncryptionKeyDerivationLength / 8.
		/// </summary>
		[SecurityCritical]
		internal int GetEncryptionKeyDerivationLength(SecurityToken token, object version)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetEncryptionKeyDerivationLengthOld(token, version);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			if (!CPSecurityUtils.IsSupportedAlgorithm(
					"urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256", token))
				return 0;

			// Rejects any bit count that is not a whole number of bytes before dividing.
			if (DefaultEncryptionKeyDerivationLength % 8 != 0)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperError(
					new ArgumentException(
						CPSR.GetString("Psha1KeyLengthInvalid", DefaultEncryptionKeyDerivationLength)));

			// Default example: 256 bits gives 32 bytes.
			var ret = DefaultEncryptionKeyDerivationLength / 8;

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal int GetEncryptionKeyDerivationLengthOld(SecurityToken token, object version)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return 0;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationLength");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}

		/// <summary>
		/// One-parameter overload with the same checks and the same 32-byte default result.
		/// </summary>
		[SecurityCritical]
		internal int GetEncryptionKeyDerivationLength(SecurityToken token)
		{
			DetourTraceHelper.Call();
			var thisGostSuite = this as Gost2012_256AlgorithmSuite;
			if (thisGostSuite == null)
			{
				DetourTraceHelper.CallIgnore();
				var retOld = GetEncryptionKeyDerivationLengthOld(token);
				DetourTraceHelper.CallSuccess();
				return retOld;
			}

			if (token == null)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");

			if (!CPSecurityUtils.IsSupportedAlgorithm(
					"urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256", token))
				return 0;

			if (DefaultEncryptionKeyDerivationLength % 8 != 0)
				throw DiagnosticUtility.ExceptionUtility.ThrowHelperError(
					new ArgumentException(
						CPSR.GetString("Psha1KeyLengthInvalid", DefaultEncryptionKeyDerivationLength)));

			var ret = DefaultEncryptionKeyDerivationLength / 8;

			DetourTraceHelper.CallSuccess();
			return ret;
		}

		/// <summary>
		/// Stub returning 0 under NormalOldCalled and otherwise throwing OldCalledException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityCritical]
		internal int GetEncryptionKeyDerivationLengthOld(SecurityToken token)
		{
#pragma warning disable 162
			if (DetourHelper.NormalOldCalled())
				return 0;
#pragma warning restore 162
			var e =
				new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationLength");
			DetourTraceHelper.CriticalOldCalled(e);
			throw e;
		}
		#endregion

		#endregion

		/// <summary>
		/// The Is*Supported overrides compare against these default properties, so changing a URI
		/// here also changes what is accepted.
		/// </summary>
		public override string DefaultAsymmetricKeyWrapAlgorithm
																{
																	get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256"; }
																}

		public override string DefaultAsymmetricSignatureAlgorithm
																{
																	get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256"; }
																}

		/// <summary>
		/// Taken from the framework's built-in Default suite, as this suite defines no
		/// canonicalization algorithm of its own.
		/// </summary>
		public override string DefaultCanonicalizationAlgorithm
																{
																	get { return Default.DefaultCanonicalizationAlgorithm; }
																}

		public override string DefaultDigestAlgorithm
																{
																	get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256"; }
																}

		public override string DefaultEncryptionAlgorithm
																{
																	get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"; }
																}

		/// <summary>
		/// Tied to DefaultSymmetricKeyLength, so changing that value changes both derivation
		/// lengths and the byte counts the length methods return.
		/// </summary>
		public override int DefaultEncryptionKeyDerivationLength
																{
																	get { return DefaultSymmetricKeyLength; }
																}

		public override int DefaultSignatureKeyDerivationLength
																{
																	get { return DefaultSymmetricKeyLength; }
																}

		/// <summary>
		/// The single symmetric key size in bits. IsSymmetricKeyLengthSupported accepts only this
		/// value.
		/// </summary>
		public override int DefaultSymmetricKeyLength
																{
																	get { return 256; }
																}

		public override string DefaultSymmetricKeyWrapAlgorithm
															{
																get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp"; }
															}

		public override string DefaultSymmetricSignatureAlgorithm
																{
																	get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-256"; }
																}

		/// <summary>
		/// Only 512 is accepted. For example, 256 or 1024 returns false.
		/// </summary>
		public override bool IsAsymmetricKeyLengthSupported(int length)
		{
			return length == 512;
		}

		/// <summary>
		/// Accepts exactly 256 with the current default. Any other length, including 0, returns
		/// false.
		/// </summary>
		public override bool IsSymmetricKeyLengthSupported(int length)
		{
			return length == DefaultSymmetricKeyLength;
		}

		/// <summary>
		/// String == is an ordinal, case-sensitive comparison, so null or any variation in case
		/// returns false. The same holds for every string check below.
		/// </summary>
		public override bool IsAsymmetricKeyWrapAlgorithmSupported(string algorithm)
		{
			return algorithm == DefaultAsymmetricKeyWrapAlgorithm;
		}

		public override bool IsAsymmetricSignatureAlgorithmSupported(string algorithm)
		{
			return algorithm == DefaultAsymmetricSignatureAlgorithm;
		}

		public override bool IsDigestAlgorithmSupported(string algorithm)
		{
			return algorithm == DefaultDigestAlgorithm;
		}

		public override bool IsEncryptionAlgorithmSupported(string algorithm)
		{
			return algorithm == DefaultEncryptionAlgorithm;
		}

		/// <summary>
		/// Both derivation checks accept only the GOST 2012-256 derivation URI, so the P_SHA1 URI
		/// returned by the one-parameter methods is rejected here.
		/// </summary>
		public override bool IsEncryptionKeyDerivationAlgorithmSupported(string algorithm)
		{
			return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256";
		}

		public override bool IsSignatureKeyDerivationAlgorithmSupported(string algorithm)
		{
			return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256";
		}

		public override bool IsSymmetricKeyWrapAlgorithmSupported(string algorithm)
		{
			return algorithm == DefaultSymmetricKeyWrapAlgorithm;
		}

		public override bool IsSymmetricSignatureAlgorithmSupported(string algorithm)
		{
			return algorithm == DefaultSymmetricSignatureAlgorithm;
		}

		/// <summary>
		/// Protected, so outside code obtains an instance through BasicGost or a subclass.
		/// Subclasses still pass the cast checks in the replacement methods.
		/// </summary>
		protected Gost2012_256AlgorithmSuite()
		{
		}
	}
}
