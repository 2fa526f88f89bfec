/*
 * Resolves an internal InfoPath server enum type by reflection, using the assembly name given by
 * MSAssemblyInfo, and produces one of its values. A failed lookup is traced and then thrown as
 * SourceFunctionNotFoundException.
 */
#region Using

using System;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.NetDetours;

#endregion

namespace NortaVio.Galnevo.InfoPath.Server
{
	internal class CPSafeXmlSetting
	{
		#region private

		private static Type msType_ = null;

		/// <summary>
		/// Lock object created lazily. CompareExchange makes racing threads agree on one instance,
		/// because only the first non-null store wins.
		/// </summary>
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

		private const string FullClassName = @"Microsoft.Office.InfoPath.Server.Xml.SafeXmlSetting";

		#endregion

		#region internal

		internal static Type MSType
		{
			get
			{
				if (msType_ == null)
				{
					lock (InternalSyncObject)
					{
						// The assembly name in use at the first successful lookup is the one that
						// counts: once msType_ is set, later changes to
						// MSAssemblyInfo.InfoPathServerAssembly do not resolve the type again.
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

		internal static Object DomainTrust
		{
			// Boxes the underlying value 1 as a member of the resolved enum, so it can be passed
			// where the internal code expects that enum type.
			get { return Enum.ToObject(MSType, 1); }
		}

		internal static void PrintInfo()
		{
			Console.WriteLine("=={0}==", FullClassName);
			Console.WriteLine("Type:{0}", MSType);
			Console.WriteLine("DomainTrust:{0}", DomainTrust);
		}

		#endregion

	}
}
