/*
 * Tests of InterProcessThemeClient: the pipe name it derives for each database, user and session,
 * and how it detects and calls an instance served on that pipe. ThemeEditor is a service with
 * fixed answers that counts its activations, and Serve hosts it on the name the client derives. A
 * last test checks that MonitoringHandler moves its change time forward.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JKang.IpcServiceFramework.NamedPipe;
using JKang.IpcServiceFramework.Services;
using MailClient.Interop;
using Xunit;

namespace MailClient.Tests
{
	public class InteropTests
	{
		private class ThemeEditor : IThemeEditorApplication
		{
			public int Activations;
			public int ProcessId() => 4242;
			public string GetInstanceHash() => "hash-of-db";
			public void Activate() => Interlocked.Increment(ref Activations);
			public string Ping() => "pong";
		}

		private static NamedPipeIpcServiceHost<IThemeEditorApplication> Serve(string db, ThemeEditor editor)
		{
			var host = new NamedPipeIpcServiceHost<IThemeEditorApplication>(InterProcessThemeClient.GetPipeName(db), editor, new DefaultIpcMessageSerializer(), new DefaultValueConverter());
			host.Start();
			return host;
		}

		[Fact]
		public void PipeNameIsPerDatabase()
		{
			var session = Process.GetCurrentProcess().SessionId;
			// The database name is trimmed of spaces, and an empty one drops its part of the name
			// entirely.
			Assert.Equal($"MailClient_themeeditor_{Environment.UserName}_{session}_mail.db_IPCPipe", InterProcessThemeClient.GetPipeName(" mail.db "));
			Assert.Equal($"MailClient_themeeditor_{Environment.UserName}_{session}_IPCPipe", InterProcessThemeClient.GetPipeName(""));
			Assert.NotEqual(InterProcessThemeClient.GetPipeName("a.db"), InterProcessThemeClient.GetPipeName("b.db"));
		}

		[Fact]
		public void NobodyListening()
		{
			var db = Guid.NewGuid().ToString("N");
			// A fresh random name has no host, so the check is false and connecting returns null.
			Assert.False(InterProcessThemeClient.PreviousInstanceExists(db));
			Assert.Null(InterProcessThemeClient.ConnectToPreviousInstance(db));
		}

		[Fact]
		public void FindsAndCallsTheInstanceOfTheSameDatabase()
		{
			var db = "/home/ann/" + Guid.NewGuid().ToString("N") + ".db";
			var editor = new ThemeEditor();
			using (Serve(db, editor))
			{
				Assert.True(InterProcessThemeClient.PreviousInstanceExists(db));
				// A host for one database is not found under another name.
				Assert.False(InterProcessThemeClient.PreviousInstanceExists(db + "other"));

				var previous = InterProcessThemeClient.ConnectToPreviousInstance(db);
				Assert.Equal(4242, previous.ProcessId());
				Assert.Equal("hash-of-db", previous.GetInstanceHash());
				Assert.Equal("pong", previous.Ping());
				previous.Activate();
				// One remote Activate call increments the counter exactly once.
				Assert.Equal(1, editor.Activations);
			}
		}

		[Fact]
		public void UpdateLastChangeMovesLastChange()
		{
			var handler = new MonitoringHandler();
			var first = handler.LastChange;
			// The pause lets the clock move, so the new change time can be strictly later.
			Thread.Sleep(20);
			handler.UpdateLastChange();
			Assert.True(handler.LastChange > first);
		}
	}
}
