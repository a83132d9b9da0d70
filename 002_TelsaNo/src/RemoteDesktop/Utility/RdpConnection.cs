using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
	public class RdpConnection
	{
		#region Private
		/// <summary>
		/// Passed through string.Format, so {0} receives "address:port" and any literal brace added
		/// here must be doubled or Format throws.
		/// </summary>
		static string _rdpDefaultContent = "administrative session:i:0               \r\n" +
											"allow desktop composition:i:0            \r\n" +
											"allow font smoothing:i:0                 \r\n" +
											"alternate shell:s:                       \r\n" +
											"audiocapturemode:i:1                     \r\n" +
											"audiomode:i:0                            \r\n" +
											"audioqualitymode:i:0                     \r\n" +
											"authentication level:i:3                 \r\n" +
											"auto connect:i:1                         \r\n" +
											"audiomode:i:0                            \r\n" +
											"autoreconnect max retries:i:20           \r\n" +
											"autoreconnection enabled:i:1             \r\n" +
											"bandwidthautodetect:i:1                  \r\n" +
											"bitmapcachepersistenable:i:1             \r\n" +
											"bitmapcachesize:i:                       \r\n" +
											"compression:i:1                          \r\n" +
											"connection type:i:1                      \r\n" +
											"devicestoredirect:s:*                    \r\n" +
											"disable cursor setting:i:0               \r\n" +
											"disable full window drag:i:1             \r\n" +
											"disable menu anims:i:1                   \r\n" +
											"disable themes:i:1                       \r\n" +
											"disable wallpaper:i:0                    \r\n" +
											"disableconnectionsharing:i:0             \r\n" +
											"disableremoteappcapscheck:i:1            \r\n" +
											"displayconnectionbar:i:1                 \r\n" +
											"drivestoredirect:s:*                     \r\n" +
											"enablecredsspsupport:i:1                 \r\n" +
											"enablesuperpan:i:0                       \r\n" +
											"gatewaycredentialssource:i:4             \r\n" +
											"gatewayhostname:s:                       \r\n" +
											"gatewayprofileusagemethod:i:0            \r\n" +
											"gatewayusagemethod:i:4                   \r\n" +
											"keyboardhook:i:2                         \r\n" +
											"negotiate security layer:i:1             \r\n" +
											"networkautodetect:i:1                    \r\n" +
											"pinconnectionbar:i:1                     \r\n" +
											"prompt for credentials:i:1               \r\n" +
											"promptcredentialonce:i:1                 \r\n" +
											"public mode:i:1                          \r\n" +
											"redirectclipboard:i:1                    \r\n" +
											"redirectcomports:i:1                     \r\n" +
											"redirectdirectx:i:1                      \r\n" +
											"redirectdrives:i:1                       \r\n" +
											"redirectposdevices:i:0                   \r\n" +
											"redirectprinters:i:1                     \r\n" +
											"redirectsmartcards:i:1                   \r\n" +
											"remoteapplicationexpandcmdline:i:1       \r\n" +
											"remoteapplicationexpandworkingdir:i:1    \r\n" +
											"remoteapplicationmode:i:0                \r\n" +
											"screen mode id:i:1                       \r\n" +
											"session bpp:i:15                         \r\n" +
											"shell working directory:s:               \r\n" +
											"smart sizing:i:1                         \r\n" +
											"span monitors:i:0                        \r\n" +
											"use redirection server name:i:0          \r\n" +
											"use multimon:i:0                         \r\n" +
											"videoplaybackmode:i:1                    \r\n" +
											"full address:s:{0}                       \r\n";

		/// <summary>
		/// Yields null when WMI has no row or no command line for the process, for example once it
		/// has exited.
		/// </summary>
		static string GetProcessArguments(Process process)
		{
			using (var search = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
			using (var results = search.Get())
			{
				var management = results.Cast<ManagementBaseObject>().SingleOrDefault();
				return management?["CommandLine"]?.ToString();
			}
		}
		#endregion

		#region Public
		/// <summary>
		/// Writes a temporary .rdp file, starts mstsc full screen with /admin, and returns without
		/// waiting for the session.
		/// </summary>
		public static void Connect(IPEndPoint remote)
		{
			/// Create temp rdp file.
			string rdpPath = Path.GetTempPath() + $"\\{Guid.NewGuid()}.rdp";
			string rdpConfig = string.Format(_rdpDefaultContent, $"{remote.Address}:{remote.Port}");
			// The GUID file name keeps concurrent calls from overwriting each other's file.
			File.WriteAllText(rdpPath, rdpConfig);

			/// Execute mstsc.exe
			Process proc = new Process()
			{
				StartInfo =
				{
					FileName = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\system32\mstsc.exe"),
					Arguments = "/f /admin \"" + rdpPath + "\""
				}
			};

			// When this returns false, the temp file is never deleted.
			if (proc.Start())
			{
				/// We must wait a little time, or we cannot find our rdp file.
				Thread.Sleep(TimeSpan.FromSeconds(1));

				/// Find the specific process which argument is rdp file.
				/// Once it is found, rdp file will be deleted.
				var procList = Process.GetProcessesByName("mstsc");

				// The file is deleted only after a running mstsc shows its path on the command
				// line. If none does within that second, the file stays in the temp folder.
				foreach (var elem in procList)
				{
					// A null command line compares unequal to true, so such processes are skipped.
					if (GetProcessArguments(elem)?.Contains(rdpPath) == true)
					{
						// Several matches are harmless because File.Delete does not throw for a
						// file already gone.
						File.Delete(rdpPath);
					}
				}
			}
		}
		#endregion
	}
}
