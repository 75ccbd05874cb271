/*
 * Runs the built launcher under mono and checks which install folder it starts the runtime from,
 * and with what arguments. Each test instance gets its own random temporary folder that holds both
 * the install folders and the registry that mono is pointed at. Register writes keys there as
 * values.xml files, and Install copies the runtime executable into a folder. Run starts the
 * launcher and captures standard output, where the runtime's working folder and argument lines
 * show the choice made, and standard error, where rejected keys are reported. Dispose removes the
 * folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Cognex.Designer.Deployer.Internal
{
	/// <summary>
	/// Starts the built launcher under Mono as a user does, with a registry folder of its own.
	/// </summary>
	public class LauncherTests : IDisposable
	{
		const string DesignerExe = "Cognex.Designer.VisionPro.Runtime.exe";

		static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// This field is not readonly because PassesDeployFolderWithNonAsciiLetter points it at a
		/// copy. xUnit builds a new instance for each test, so the change stays within that test.
		/// </summary>
		string launcher = Path.Combine(BinFolder, "Launcher.exe");

		readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose()
		{
			// The delete is recursive because the folder holds registry keys, install folders and
			// copied executables.
			Directory.Delete(temp, true);
		}

		/// <summary>
		/// Writes a key under the launcher's registry root; each value is given as "Name=Value".
		/// </summary>
		void Register(string name, params string[] values)
		{
			string folder = Directory.CreateDirectory(Path.Combine(temp, "registry", "LocalMachine", "software", "cognex", "designer", name)).FullName;
			// Each entry is split at its first '=', so a value may itself contain '='. An entry
			// without any '=' makes Remove(-1) throw.
			new XElement("values", values.Select(v => new XElement("value",
				new XAttribute("name", v.Remove(v.IndexOf('='))),
				new XAttribute("type", "string"),
				v.Substring(v.IndexOf('=') + 1)))).Save(Path.Combine(folder, "values.xml"));
		}

		/// <summary>
		/// Creates an install folder holding the runtime stand-in.
		/// </summary>
		string Install(string name)
		{
			string folder = Directory.CreateDirectory(Path.Combine(temp, name)).FullName;
			File.Copy(Path.Combine(BinFolder, DesignerExe), Path.Combine(folder, DesignerExe));
			return folder;
		}

		/// <summary>
		/// Runs the launcher in the temporary folder with a closed standard input, and returns
		/// what it and the started stand-in printed.
		/// </summary>
		Tuple<string, string> Run(params string[] args)
		{
			// Only the launcher path is quoted, so the test arguments must contain no spaces or
			// quotes.
			var startInfo = new ProcessStartInfo("mono", "\"" + launcher + "\" " + string.Join(" ", args))
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = temp
			};
			// Points mono's registry emulation at the temporary folder, so that only the keys
			// written by Register are visible to the launcher.
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
			using (var proc = Process.Start(startInfo))
			{
				// Closing input means any console read by the launcher sees end of input instead
				// of waiting.
				proc.StandardInput.Close();
				// Standard error is read asynchronously while standard output is read to its end.
				// This keeps either pipe from filling up and stalling the child process.
				var error = proc.StandardError.ReadToEndAsync();
				string output = proc.StandardOutput.ReadToEnd();
				proc.WaitForExit();
				return Tuple.Create(output, error.Result);
			}
		}

		static string[] Arguments(string output)
		{
			// The 10 removed characters are the length of "Argument: ". TrimEnd drops the '\r'
			// left by CRLF line endings.
			return output.Split('\n').Where(l => l.StartsWith("Argument: ")).Select(l => l.Substring(10).TrimEnd('\r')).ToArray();
		}

		[Fact]
		public void StartsNewestCompatibleRegisteredInstallation()
		{
			Register("older", "ApiVersion=4.4", "ProductVersion=4.4.5", "Path=" + Install("older"));
			string newest = Install("newest");
			Register("newest", "ApiVersion=4.9", "ProductVersion=4.5.0", "Path=" + newest);
			// This key has the highest product version, but the test expects it to be skipped
			// without any error.
			Register("incompatible", "ApiVersion=5.4", "ProductVersion=9.0", "Path=" + Install("incompatible"));
			Register("broken", "ApiVersion=4.4", "ProductVersion=9.1");

			var result = Run("first", "second");

			// The trailing newline makes the check an exact folder match rather than a prefix
			// match.
			Assert.Contains("Working folder: " + newest + Environment.NewLine, result.Item1);
			Assert.Contains("Process started: ", result.Item1);
			string[] args = Arguments(result.Item1);
			// The value of the first argument depends on the deploy folder, so only its prefix is
			// checked.
			Assert.StartsWith("/enc_runtime=", args[0]);
			Assert.Equal(new[] { "/RuntimeScale=None", "/password=<runtime-password>", "/IsWindowed=False", "/IsShareIdeResources=False",
				@"/ProjectFolder=C:\Users\operator\Desktop\Alsaren Files\DraviTo.00.24", "first", "second" }, args.Skip(1));
			Assert.Contains("Install folder not registered.", result.Item2);
			Assert.DoesNotContain("incompatible", result.Item2);
		}

		[Fact]
		public void PassesDeployFolderWithNonAsciiLetter()
		{
			string deployFolder = Directory.CreateDirectory(Path.Combine(temp, "Déployé")).FullName;
			File.Copy(launcher, Path.Combine(deployFolder, "Launcher.exe"));
			launcher = Path.Combine(deployFolder, "Launcher.exe");
			Register("4.4.3", "ApiVersion=4.4", "Path=" + Install("installed"));

			string[] args = Arguments(Run().Item1);

			// The value after the prefix is Base64 of the UTF-16 bytes of the deploy folder,
			// followed by "/".
			Assert.Equal(deployFolder + "/", Encoding.Unicode.GetString(Convert.FromBase64String(args[0].Substring("/enc_runtime=".Length))));
		}

		[Fact]
		public void StartsDefaultInstallationAheadOfRegisteredOnes()
		{
			// On Unix this backslash path is not rooted. It becomes one folder with that literal
			// name inside temp, which is the launcher's working folder.
			Install(@"C:\Program Files\Cognex\Designer\4.4.3");
			Register("4.9.9", "ApiVersion=4.4", "Path=" + Install("registered"));

			var result = Run();

			Assert.Contains(@"Starting Cognex Designer: C:\Program Files\Cognex\Designer\4.4.3/" + DesignerExe, result.Item1);
			// No "Checking:" line means the registered keys were never examined.
			Assert.DoesNotContain("Checking:", result.Item1);
			// On Mono the start looks for the copy under /Program Files, which is missing, so it fails.
			Assert.Contains("An unexpected error occurred:", result.Item2);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ReportsNoCompatibleInstallation(bool withKeys)
		{
			if (withKeys)
			{
				Register("incompatible", "ApiVersion=4.3", "ProductVersion=4.4.3", "Path=" + Install("incompatible"));
				// This path exists but holds no runtime executable.
				Register("broken", "ApiVersion=4.4", "Path=" + temp);
			}

			var result = Run();

			Assert.Contains("No compatible installed copies of Cognex Designer found.", result.Item2);
			Assert.DoesNotContain("Starting", result.Item1);
		}

		[Fact]
		public void ReportsAndSkipsBrokenKeysKeepingTheBestChoice()
		{
			string best = Install("best");
			Register("4.4.7", "ApiVersion=4.4", "Path=" + best);
			Register("older", "ApiVersion=4.4", "ProductVersion=4.4.6", "Path=" + Install("older"));
			Register("no-api", "ProductVersion=9.0", "Path=" + best);
			Register("bad-api", "ApiVersion=four", "ProductVersion=9.0", "Path=" + best);
			Register("bad-product", "ApiVersion=4.4", "ProductVersion=nine", "Path=" + best);
			Register("no-path", "ApiVersion=4.4", "ProductVersion=9.0");
			Register("relative-path", "ApiVersion=4.4", "ProductVersion=9.0", "Path=best");
			Register("missing-folder", "ApiVersion=4.4", "ProductVersion=9.0", "Path=" + Path.Combine(temp, "missing"));
			Register("missing-exe", "ApiVersion=4.4", "ProductVersion=9.0", "Path=" + temp);

			var result = Run();

			Assert.Contains("Working folder: " + best + Environment.NewLine, result.Item1);
			Assert.Contains("Detected compatible version: 4.4.7", result.Item1);
			foreach (var message in new[] { "API version not registered.", "Invalid API version string: four", "Invalid product version string: nine",
				"Install folder not registered.", "does not contain a root: best", "path does not exist", "executable was not found" })
			{
				Assert.Contains(message, result.Item2);
			}
			// Splitting yields one piece more than the number of matches, so 7 reports mean each
			// of the seven broken keys is reported once.
			Assert.Equal(7, result.Item2.Split(new[] { "Failed to check registered" }, StringSplitOptions.None).Length - 1);
		}
	}
}
