using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;


namespace Cognex.Designer.Deployer.Internal
{
	/// <summary>
	/// Helper class that launches <see cref="DesignerExe"/>.
	/// </summary>
	internal static class Launcher
	{
		/// <summary>
		/// The name of the Designer executable.
		/// </summary>
		const string DesignerExe = "Cognex.Designer.VisionPro.Runtime.exe";

		/// <summary>
		/// Gets the version of the API we are to run.
		/// </summary>
		static readonly Version ApiVersion = Version.Parse("4.4.3");

		/// <summary>
		/// The name of the Designer product.
		/// </summary>
		const string ProductName = "Cognex Designer";

		/// <summary>
		/// The location where Designer normally installs by default.
		/// </summary>
		const string DefaultDesignerPath = @"C:\Program Files\Cognex\Designer\4.4.3";

		/// <summary>
		/// Locates and launches an installation of <see cref="DesignerExe"/> compatible
		/// with the version of the API that was used to build this appliation.
		/// </summary>
		/// <param name="args">The command line arguments to pass along to the Designer executable.</param>
		public static void Main(string[] args)
		{
			try
			{
				string exePath = GetDesignerPath();
				if (exePath == null)
				{
					Console.Error.WriteLine("No compatible installed copies of {0} found.", ProductName);

					// The pause keeps the console window open so the message can be read when the
					// launcher is started by double-click.
					Console.WriteLine("Press any key to continue...");
					Console.ReadKey();
					return;
				}

				var runtimeArgs = new StringBuilder();
				string deployFolder = AppDomain.CurrentDomain.BaseDirectory;
				// The trailing backslash is trimmed before encoding so the runtime receives the
				// folder without it. For example, "C:\Deploy\" becomes the 18 UTF-16 bytes of "C:\Deploy",
				// which encode to 24 Base64 characters, so spaces or quotes in the folder cannot
				// split the argument.
				string base64DeployFolder = Convert.ToBase64String(Encoding.Unicode.GetBytes(deployFolder.TrimEnd('\\')));
				runtimeArgs.AppendFormat("/enc_runtime={0} ", base64DeployFolder);
				runtimeArgs.AppendFormat("/RuntimeScale={0} ", "None");
				runtimeArgs.AppendFormat("/password={0} ", "<runtime-password>");
				runtimeArgs.AppendFormat("/IsWindowed={0} ", "False");
				runtimeArgs.AppendFormat("/IsShareIdeResources={0} ", "False");
				runtimeArgs.AppendFormat("/ProjectFolder={0} ", "\"C:\\Users\\operator\\Desktop\\Alsaren Files\\DraviTo.00.24\"");
				// Caller arguments come after the fixed options and are joined with spaces without
				// extra quoting, so an argument containing spaces arrives as several arguments.
				runtimeArgs.Append(string.Join(" ", args));

				// The working directory is set to the install folder so that relative paths used
				// by the runtime resolve there and not in the deploy folder.
				var startInfo = new ProcessStartInfo
				{
					WorkingDirectory = Path.GetDirectoryName(exePath),
					Arguments = runtimeArgs.ToString(),
					FileName = exePath
				};

				Console.WriteLine("Starting {0}: {1}...", ProductName, exePath);
				// Disposing the handle only releases it. The started runtime keeps running after
				// this launcher exits.
				using (var proc = Process.Start(startInfo))
				{
					Console.WriteLine("Process started: {0}. PID: {1}", proc.ProcessName, proc.Id);
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("An unexpected error occurred: " + Environment.NewLine + ex.ToString());

				Console.WriteLine("Press any key to continue...");
				Console.ReadKey();
			}
		}

		/// <summary>
		/// Determines which version of <see cref="DesignerExe"/> to run.
		/// Locates an installation of <see cref="DesignerExe"/> 
		/// with path set by the <see cref="DefaultDesignerPath"/> first, followed
		/// by searching the Windows registry.
		/// </summary>
		/// <returns>The full path to the target executable. <c>null</c> if a compatible version was not found.</returns>
		private static string GetDesignerPath()
		{
			// Check the default install location first.
			string exePath = Path.Combine(DefaultDesignerPath, DesignerExe);
			// The default folder is trusted without any version check, and it takes priority over
			// every registered installation.
			if (File.Exists(exePath) == true)
			{
				return exePath;
			}

			Console.WriteLine("{0} was not found at {1}. Looking for compatible installed {0} versions...", ProductName, exePath);

			// If the executable is not found at the default path, check the registry.
			using (var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cognex\Designer"))
			{
				// A missing Designer registry root means there is nothing to search, so the result
				// is null.
				if (regKey == null)
				{
					return null;
				}

				// This resets exePath from the default path, so null is returned when no
				// registered key qualifies.
				exePath = null;

				var newestCompatible = new Version(0, 0);
				foreach (var subKeyName in regKey.GetSubKeyNames())
				{
					Console.WriteLine("Checking: {0}\\{1}...", regKey.Name, subKeyName);

					try
					{
						using (var subKey = regKey.OpenSubKey(subKeyName))
						{
							if (subKey == null)
							{
								throw new Exception(string.Format("Could not load registry key: {0}", subKeyName));
							}

							if (TryUpdateVersion(subKey, ref newestCompatible, ref exePath))
							{
								Console.WriteLine("Detected compatible version: {0}", newestCompatible);
							}
						}
					}
					catch (Exception ex)
					{
						Console.Error.WriteLine("Could not check registry key: {0}\\{1}: {2}", regKey.Name, subKeyName, ex);
					}
				}

				return exePath;
			}
		}

		/// <summary>
		/// Determines if the specified registry key is compatible with this applicaiton.
		/// In other words, the registered API version must be compatible with this build.
		/// </summary>
		/// <param name="regKey">The registry key that relates to an installation of the Designer executable.</param>
		/// <param name="newestCompatible">The newest compatible version of the Designer executable. This value gets updated if the published version is newer than the specified value.</param>
		/// <param name="exePath">The path to the Designer executable specified in <paramref name="regKey"/>. This value gets updated if <paramref name="regKey"/> has a newer compatible version of <see cref="DesignerExe"/>.</param>
		/// <returns><c>true</c> if <paramref name="regKey"/> has a newer compatible version of the Designer executable; <c>false</c> if not.</returns>
		/// <remarks>
		/// <para>The <paramref name="regKey"/> value is checked by verifying that the API version number has been registered, that the version is compatible with this build,
		/// and that the installed version is newer than the one specified on entry.</para>
		/// </remarks>
		private static bool TryUpdateVersion(RegistryKey regKey, ref Version newestCompatible, ref string exePath)
		{
			try
			{
				var regValue = regKey.GetValue("ApiVersion") as string;
				if (string.IsNullOrWhiteSpace(regValue) == true)
				{
					throw new Exception("API version not registered.");
				}

				Version apiVersion;
				if (Version.TryParse(regValue, out apiVersion) == false)
				{
					throw new Exception("Invalid API version string: " + regValue);
				}

				// An incompatible API version returns quietly without an error message, unlike
				// malformed keys.
				if (IsApiCompatible(apiVersion) == false)
				{
					return false;
				}

				regValue = regKey.GetValue("ProductVersion") as string;

				// Legacy handeling.
				if (regValue == null)
				{
					// Without a ProductVersion value, the version is taken from the subkey's own
					// name, such as "4.4.3" under SOFTWARE\Cognex\Designer.
					regValue = regKey.Name.Substring(regKey.Name.LastIndexOf('\\') + 1);
				}

				Version productVersion;
				if (Version.TryParse(regValue, out productVersion) == false)
				{
					throw new Exception("Invalid product version string: " + regValue);
				}

				// Check if we have a newer value.
				if (productVersion < newestCompatible)
				{
					return false;
				}

				regValue = regKey.GetValue("Path") as string;
				if (string.IsNullOrWhiteSpace(regValue) == true)
				{
					throw new Exception("Install folder not registered.");
				}
				if (Path.IsPathRooted(regValue) == false)
				{
					throw new DirectoryNotFoundException("The registered install path does not contain a root: " + regValue);
				}
				if (Directory.Exists(regValue) == false)
				{
					throw new DirectoryNotFoundException("The registered install path does not exist: " + regValue);
				}

				string path = Path.Combine(regValue, DesignerExe);
				if (File.Exists(path) == false)
				{
					throw new FileNotFoundException(string.Format("{0} executable was not found at the registered location: {1}", ProductName, path));
				}

				// Both ref values are assigned only here, after every check has passed, so a
				// failing key leaves the previous best choice intact.
				newestCompatible = productVersion;
				exePath = path;
				return true;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Failed to check registered {0} at: {1}{2}{3}", ProductName, regKey.Name, Environment.NewLine, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Checks the version of this API against a specified version.
		/// </summary>
		/// <param name="apiVersion">The version to check against this build.</param>
		/// <returns><c>true</c> if the specified version is acceptable.</returns>
		/// <remarks>
		/// <para>API versions are compatable if their major versions match, and the minor version of the specified version is equal to or greater.</para>
		/// </remarks>
		private static bool IsApiCompatible(Version apiVersion)
		{
			// ApiVersion is 4.4.3, so a registered 4.4 or 4.9 is accepted, while 4.3 or 5.0 is
			// rejected. Build and revision numbers are never compared.
			return ApiVersion.Major == apiVersion.Major &&
					ApiVersion.Minor <= apiVersion.Minor;
		}
	}
}
