#region Using

using System;
using System.Reflection;
using System.Threading;
using NortaVio.Galnevo.InfoPath.Server.DocumentLifetime;
using NortaVio.Galnevo.InfoPath.Server.Security;
using NortaVio.Galnevo.InfoPath.Server.SolutionLifetime;
using NortaVio.Galnevo.InfoPath.Server.Xml;

#endregion

namespace NortaVio.Galnevo.InfoPath.Server
{
	/// <summary>
	/// Holds the display names of the forms server assemblies that all reflection lookups bind to,
	/// and a console check of those lookups.
	/// </summary>
	internal static class MSAssemblyInfo
	{
		#region private fields

		internal static string infoPathServerAssembly_ = null;

		internal static string serverAssembly_ = null;

		private static object internalSyncObject_;

		private const string InfoPathServerAssemblyDefault12 =
			"Microsoft.Office.InfoPath.Server, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c";

		private const string InfoPathServerAssemblyDefault14 =
			"Microsoft.Office.InfoPath.Server, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c";

		#endregion

		#region internal properties

		private static object InternalSyncObject
		{
			get
			{
				if (internalSyncObject_ == null)
				{
					object newObject = new object();
					// Only the first created object is kept, so all threads lock on the same
					// instance.
					Interlocked.CompareExchange<Object>(ref internalSyncObject_, newObject, null);
				}
				return internalSyncObject_;
			}
		}

		/// <summary>
		/// Set only once; later assignments are ignored, so the version must be chosen before any
		/// type is resolved.
		/// </summary>
		internal static string InfoPathServerAssembly
		{
			// Version 12 is used when nothing was set.
			get { return infoPathServerAssembly_ ?? InfoPathServerAssemblyDefault12; }
			set
			{
				if (infoPathServerAssembly_ == null)
				{
					lock (InternalSyncObject)
					{
						if (infoPathServerAssembly_ == null)
						{
							infoPathServerAssembly_ = value;
						}
					}
				}
			}
		}

		internal static Version InfoPathServerAssemblyVersion
		{
			get
			{
				string verPart = InfoPathServerAssembly.Substring(InfoPathServerAssembly.IndexOf("Version=") + "Version=".Length);
				string verValue = verPart.Substring(0, verPart.IndexOf(','));
				return new Version(verValue);
			}
		}

		internal static string ServerAssembly
		{
			get
			{
				if (serverAssembly_ == null)
				{
					lock (InternalSyncObject)
					{
						if (serverAssembly_ == null)
						{
							serverAssembly_ = "Microsoft.Office.Server" + InfoPathServerAssembly.Substring(InfoPathServerAssembly.IndexOf(','));
						}
					}
				}
				return serverAssembly_;
			}
		}

		#endregion

		#region internal methods
		/// <summary>
		/// With no argument prints using the default version; "12" or "14" selects that version
		/// first; anything else prints usage.
		/// </summary>
		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				PrintInfo();
				return;
			}
			if (String.Equals(args[0], "12", StringComparison.InvariantCulture))
			{
				MSAssemblyInfo.InfoPathServerAssembly = MSAssemblyInfo.InfoPathServerAssemblyDefault12;
				PrintInfo();
				return;
			}
			if (String.Equals(args[0], "14", StringComparison.InvariantCulture))
			{
				MSAssemblyInfo.InfoPathServerAssembly = MSAssemblyInfo.InfoPathServerAssemblyDefault14;
				PrintInfo();
				return;
			}
			Console.WriteLine("12|14");

		}

		/// <summary>
		/// Each lookup throws if a type or member is missing, so the printout stops at the first
		/// part that does not fit the installed server.
		/// </summary>
		internal static void PrintInfo()
		{
			{
				Console.WriteLine("AlgType:{0}", Config.Current);
				Console.WriteLine("Container:{0}", Config.Container);
			}

			{
				Console.WriteLine("--{0}--", MSAssemblyInfo.InfoPathServerAssembly);
				// Loading up front makes a missing assembly fail here instead of inside a type
				// lookup.
				Assembly assemblyInfoPath = Assembly.Load(MSAssemblyInfo.InfoPathServerAssembly);
				Console.WriteLine("InfoPathServerAssembly:{0}", assemblyInfoPath);
				CPDocument.PrintInfo();
				CPSafeXmlDocument.PrintInfo();
				CPSafeXmlSetting.PrintInfo();

				CPSignature.PrintInfo();
				CPSignatureHashHelper.PrintInfo();
				CPSignatureStrings.PrintInfo();
				CPSignedDataDefinition.PrintInfo();
			}

			{
				Console.WriteLine();
				Console.WriteLine("--{0}--", MSAssemblyInfo.ServerAssembly);
				Assembly assemblyServer = Assembly.Load(MSAssemblyInfo.ServerAssembly);
				Console.WriteLine("ServerAssembly:{0}", assemblyServer);
				CPSecurityContext.PrintInfo();
			}
		}

		#endregion
	}
}
