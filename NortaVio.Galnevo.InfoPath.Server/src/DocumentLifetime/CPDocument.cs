/*
 * Gives access to the non-public MainXml getter of the InfoPath server Document class through
 * reflection. The type and its MethodInfo are resolved lazily on first use and cached in static
 * fields under a shared lock; after that, CallMainXml can be called on any Document instance.
 * Lookup failures are traced and thrown as SourceFunctionNotFoundException. CPSafeXmlDocument also
 * uses MSType to build its constructor signature.
 */
#region Using

using System;
using System.Reflection;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.NetDetours;

#endregion

namespace NortaVio.Galnevo.InfoPath.Server.DocumentLifetime
{
	internal class CPDocument
	{
		#region private

		private static Type msType_ = null;

		private static MethodInfo methodInfoMainXmlGet_ = null;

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

		private const string FullClassName = @"Microsoft.Office.InfoPath.Server.DocumentLifetime.Document";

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

		private static MethodInfo MethodInfoMainXmlGet
		{
			get
			{
				if (methodInfoMainXmlGet_ == null)
				{
					lock (InternalSyncObject)
					{
						if (methodInfoMainXmlGet_ == null)
						{
							// Reading MSType here may itself throw if the Document type cannot be
							// found. The barrier publishes the fully assigned field before other
							// threads read it without taking the lock.
							methodInfoMainXmlGet_ = MSType.GetMethod("get_MainXml", BindingFlags.NonPublic | BindingFlags.Instance);
							Thread.MemoryBarrier();
						}
						// A null result is not cached as a failure, so every later call repeats
						// the lookup and throws again.
						if (methodInfoMainXmlGet_ == null)
						{
							SourceFunctionNotFoundException ex = new SourceFunctionNotFoundException(FullClassName + ".get_MainXml");
							DetourTraceHelper.ErrorSourceNotFound(ex);
							throw ex;
						}
					}
				}
				return methodInfoMainXmlGet_;
			}
		}

		internal static void PrintInfo()
		{
			Console.WriteLine("=={0}==", FullClassName);
			Console.WriteLine("Type:{0}", MSType);
			Console.WriteLine("get_MainXml:{0}", MethodInfoMainXmlGet);
		}

		internal static XmlDocument CallMainXml(Object document)
		{
			// document must be an instance of the resolved Document type. Invoke wraps any
			// exception thrown by the getter in a TargetInvocationException, and the cast throws
			// if the getter returns something that is not an XmlDocument.
			return (XmlDocument)MethodInfoMainXmlGet.Invoke(document, null);
		}


		#endregion
	}
}
