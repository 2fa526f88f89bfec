/*
 * Creates instances of the internal InfoPath server SafeXmlDocument by calling its non-public
 * constructor through reflection. The constructor is looked up by a parameter list made from the
 * types resolved by CPSafeXmlSetting and CPDocument plus XmlNameTable, so those types must resolve
 * first; if any of them fails, the lookup is aborted. The type and the ConstructorInfo are cached
 * in static fields guarded by one lazily created lock. Callers then use CreateSafeXmlDocument and
 * receive the new object typed as an XmlDocument.
 */
#region Using

using System;
using System.Reflection;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.InfoPath.Server.DocumentLifetime;
using NortaVio.Galnevo.NetDetours;

#endregion

namespace NortaVio.Galnevo.InfoPath.Server.Xml
{
	internal class CPSafeXmlDocument
	{
		#region private

		private static Type msType_ = null;

		private static ConstructorInfo msConstructorInfo_ = null;

		private static object internalSyncObject_;

		private static object InternalSyncObject
		{
			get
			{
				if (internalSyncObject_ == null)
				{
					object newObject = new object();
					Interlocked.CompareExchange<Object>(ref internalSyncObject_, newObject, null);
				}
				return internalSyncObject_;
			}
		}

		private const string FullClassName = @"Microsoft.Office.InfoPath.Server.Xml.SafeXmlDocument";

		#endregion

		#region internal

		private static Type MSType
		{
			get
			{
				if (msType_ == null)
				{
					lock (InternalSyncObject)
					{
						msType_ = Type.GetType(FullClassName + ", " + MSAssemblyInfo.InfoPathServerAssembly);
						if (msType_ == null)
						{
							SourceFunctionNotFoundException ex = new SourceFunctionNotFoundException(FullClassName, NotFoundSource.Type);
							DetourTraceHelper.ErrorSourceNotFound(ex);
							throw ex;
						}
					}
				}
				return msType_;
			}
		}

		private static ConstructorInfo MSConstructorInfo
		{
			get
			{
				if (msConstructorInfo_ == null)
				{
					lock (InternalSyncObject)
					{
						if (msConstructorInfo_ == null)
						{
							// GetConstructor needs these three parameter types to match exactly,
							// in this order. A different signature yields null, which leads to the
							// throw below.
							msConstructorInfo_ = MSType.GetConstructor(
								BindingFlags.NonPublic | BindingFlags.Instance,
								null,
								new Type[]
									{
										CPSafeXmlSetting.MSType, CPDocument.MSType, typeof (XmlNameTable)
									},
								null);
							// Makes the cached constructor fully visible to threads that take the
							// unlocked fast path above.
							Thread.MemoryBarrier();
						}
						if (msConstructorInfo_ == null)
						{
							SourceFunctionNotFoundException ex = new SourceFunctionNotFoundException(
								FullClassName + ".ctor(SafeXmlSetting,Document,XmlNameTable)",
								NotFoundSource.Constructor);
							DetourTraceHelper.ErrorSourceNotFound(ex);
							throw ex;
						}
					}
				}
				return msConstructorInfo_;
			}
		}

		#endregion

		#region internal

		internal static XmlDocument CreateSafeXmlDocument(Object securitySetting, Object document, XmlNameTable nameTable)
		{
			// Arguments are passed in constructor order. securitySetting should be a value of
			// CPSafeXmlSetting.MSType, such as DomainTrust, and document an instance of
			// CPDocument.MSType; otherwise Invoke throws an ArgumentException.
			XmlDocument xmlDocument = (XmlDocument)MSConstructorInfo.Invoke(
							new Object[] { securitySetting, document, nameTable, });

			return xmlDocument;
		}

		internal static void PrintInfo()
		{
			Console.WriteLine("=={0}==", FullClassName);
			Console.WriteLine("Type:{0}", MSType);
			Console.WriteLine("ctor:{0}", MSConstructorInfo);
		}

		#endregion

	}
}
