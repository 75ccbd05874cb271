// Stand-in for the runtime executable that the launcher starts, a host program that can't be had
// here. It prints its working folder and each argument it received, one a line, and ends.
using System;
using System.IO;

internal static class Runtime
{
	public static void Main(string[] args)
	{
		Console.WriteLine("Working folder: {0}", Directory.GetCurrentDirectory());
		foreach (var arg in args)
		{
			Console.WriteLine("Argument: {0}", arg);
		}
	}
}
