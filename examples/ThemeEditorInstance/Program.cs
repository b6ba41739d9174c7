/*
 * Runs one instance per database name. If another process already serves that database, the
 * program calls each of its remote methods once, prints the answers and exits. Otherwise it hosts
 * a ThemeEditorApplication on the pipe name that InterProcessThemeClient.GetPipeName gives for the
 * database, until Enter is pressed.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using JKang.IpcServiceFramework.NamedPipe;
using JKang.IpcServiceFramework.Services;
using MailClient.Interop;

namespace ThemeEditorInstance
{
	/// <summary>
	/// The theme editor's side: the first copy for a database serves IThemeEditorApplication, a second copy finds it.
	/// </summary>
	public class ThemeEditorApplication : IThemeEditorApplication
	{
		private readonly string database;

		public ThemeEditorApplication(string database)
		{
			this.database = database;
		}

		public int ProcessId() => Process.GetCurrentProcess().Id;

		public string GetInstanceHash()
		{
			// The first 16 hex digits (8 bytes) of the SHA-256 of the database name's UTF-8 bytes,
			// in uppercase as BitConverter writes them.
			using (var sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(database))).Replace("-", "").Substring(0, 16);
		}

		public void Activate() => Console.WriteLine("Activated by another instance.");

		public string Ping() => "Pong from " + ProcessId();
	}

	internal static class Program
	{
		private static void Main(string[] args)
		{
			var database = args.Length > 0 ? args[0] : "default";
			if (InterProcessThemeClient.PreviousInstanceExists(database))
			{
				var previous = InterProcessThemeClient.ConnectToPreviousInstance(database);
				Console.WriteLine("Previous instance found for database '{0}'.", database);
				Console.WriteLine("ProcessId: {0}", previous.ProcessId());
				Console.WriteLine("GetInstanceHash: {0}", previous.GetInstanceHash());
				Console.WriteLine("Ping: {0}", previous.Ping());
				// Activate returns nothing, so its effect shows only in the other process's
				// console.
				previous.Activate();
				Console.WriteLine("Activate: sent");
				return;
			}

			Console.WriteLine("No instance runs for database '{0}'.", database);
			var pipeName = InterProcessThemeClient.GetPipeName(database);
			// The host serves calls only between Start and the end of this using block.
			using (var host = new NamedPipeIpcServiceHost<IThemeEditorApplication>(pipeName, new ThemeEditorApplication(database), new DefaultIpcMessageSerializer(), new DefaultValueConverter()))
			{
				host.Start();
				Console.WriteLine("Serving as process {0} on pipe {1}; press Enter to stop.", Process.GetCurrentProcess().Id, pipeName);
				Console.ReadLine();
			}
		}
	}
}
