/*
 * Reads settings from the local machine registry on every access. It falls back to defaults when
 * the key or value is missing or has the wrong kind.
 */
#region Using

using System;
using Microsoft.Win32;

#endregion

namespace NortaVio.Galnevo.InfoPath.Server
{
	internal static class Config
	{
		#region private construction

		private const string BaseConfigPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\NortaVio\Galnevo\1.0\InfoPath.Server";

		private const string DefContainer = @"\\.\registry\FormsServerKey";

		#endregion

		#region internal properties

		internal static InfoPathConfigType Current
		{
			get
			{
				// Registry.GetValue returns null when the key is absent. Only a DWORD (a boxed
				// int) from 0 to 2 is accepted, so a value of 5 or a string value gives
				// DoNotSignGost.
				object value = Registry.GetValue(BaseConfigPath, "AlgType", 0);
				InfoPathConfigType resValue = InfoPathConfigType.DoNotSignGost;
				if (value is int)
				{
					int intValue = (int)value;
					if (intValue >= 0 && intValue <= 2)
						resValue = (InfoPathConfigType)value;
				}
				return resValue;
			}
		}

		internal static String Container
		{
			get
			{
				object value = Registry.GetValue(BaseConfigPath, "Container", DefContainer);
				// A value that is not a string, such as a DWORD, also falls back to the default
				// container.
				String resValue = value as String;
				return resValue ?? DefContainer;
			}
		}

		#endregion
	}
}
