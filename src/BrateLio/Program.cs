/*
 * Runs an Executor on the single settings-file argument, prints its last message, and exits 0 on
 * success, 1 on bad arguments, failure or exception.
 */
using System;

namespace BrateLio
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("Gebruik: BrateLio.exe <settings file>");
				return 1;
			}
			try
			{
				Executor executor = new Executor(args[0]);
				bool succes = executor.Execute();
				Console.WriteLine(executor.GetLastError());
				return succes ? 0 : 1;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
