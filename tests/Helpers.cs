using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace Feeds.Tests
{
	// The SMTP peer on 127.0.0.1:25 (the program has no port setting), shared by the tests that run the program
	public class SmtpFixture : IDisposable
	{
		/// <summary>
		/// netDumbster binds the fixed port 25 because the program gives no way to pick another, so
		/// one server is shared by all tests in the "Smtp" collection.
		/// </summary>
		public SimpleSmtpServer Server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(25).Build();

		public MimeMessage[] Mails()
		{
			// Each received message is re-parsed from its raw text so that tests can read the
			// subject, headers and HTML body through MimeKit.
			return Server.ReceivedEmail.Select(M => MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(M.Data)))).ToArray();
		}

		public void Dispose()
		{
			Server.Stop();
		}
	}

	[CollectionDefinition("Smtp")]
	public class SmtpCollection : ICollectionFixture<SmtpFixture>
	{
	}

	// Serves the files of Data/ on 127.0.0.1 (with the status of "?status=…" if given), and 404 for any other path;
	// keeps the client port of each request
	public class FeedServer : IDisposable
	{
		HttpListener Listener = new HttpListener();

		public string Url;

		public List<int> Ports = new List<int>();

		public FeedServer()
		{
			// Port 0 makes the system choose a free port, and the probe is stopped so that the
			// HttpListener below can bind that port.
			TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
			Free.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)Free.LocalEndpoint).Port + "/";
			Free.Stop();

			Listener.Prefixes.Add(Url);
			Listener.Start();
			Task.Run(Serve);
		}

		async Task Serve()
		{
			while (true)
			{
				HttpListenerContext Context;

				try
				{
					// This throws once Dispose closes the listener, which is the only way the loop
					// ends.
					Context = await Listener.GetContextAsync();
				}
				catch
				{
					return;
				}

				// Only the last path segment is used and the query is not part of LocalPath, so
				// "rss2.xml?plain" serves the same file as "rss2.xml".
				string File = Path.Combine(AppContext.BaseDirectory, "Data", Path.GetFileName(Context.Request.Url.LocalPath));
				string Status = Context.Request.QueryString["status"];

				Ports.Add(Context.Request.RemoteEndPoint.Port);

				byte[] Data = System.Text.Encoding.UTF8.GetBytes("Not found");

				if (System.IO.File.Exists(File))
				{
					// The status is applied only when the file exists: "rss2.xml?status=500" sends
					// the file's content with 500, while a missing file always gives 404.
					if (Status != null)
						Context.Response.StatusCode = int.Parse(Status);

					Data = System.IO.File.ReadAllBytes(File);
				}
				else
					Context.Response.StatusCode = 404;

				// With its length, the answer goes out in one write: a client that closes it unread frees its connection at once
				Context.Response.ContentLength64 = Data.Length;
				Context.Response.OutputStream.Write(Data);
				Context.Response.Close();
			}
		}

		public void Dispose()
		{
			Listener.Close();
		}
	}

	// A copy of the built Feeds executable in a new folder, which is also its working directory
	public class FeedsProcess
	{
		public string Dir = Directory.CreateTempSubdirectory("feeds").FullName;

		public int ExitCode;

		public FeedsProcess()
		{
			foreach (string File in Directory.GetFiles(AppContext.BaseDirectory, "Feeds*"))
			{
				// The test assembly's own "Feeds.Tests*" files are left out, so only the program's
				// files go into the folder.
				if (!Path.GetFileName(File).StartsWith("Feeds.Tests"))
					System.IO.File.Copy(File, Path.Combine(Dir, Path.GetFileName(File)));
			}
		}

		public static string Setup(string Store, params string[] Feeds)
		{
			return "<setup><smtp host=\"127.0.0.1\"/>" + Store + string.Join("", Feeds) + "</setup>";
		}

		public static string Feed(string ID, string Url, string Inner)
		{
			return "<feed id=\"" + ID + "\" url=\"" + Url + "\" category=\"News\"><from email=\"feeds@localhost\"/><to email=\"reader@localhost\"/>" + Inner + "</feed>";
		}

		// Writes the setup to setup.xml and runs the program on it, with -debug; returns what it printed
		public string Run(string Setup)
		{
			System.IO.File.WriteAllText(Path.Combine(Dir, "setup.xml"), Setup);

			return Execute("setup.xml", "-debug");
		}

		public string Execute(params string[] Args)
		{
			ProcessStartInfo Info = new ProcessStartInfo(Path.Combine(Dir, "Feeds"), Args);
			Info.WorkingDirectory = Dir;
			Info.RedirectStandardOutput = true;
			Info.RedirectStandardError = true;

			using (Process P = Process.Start(Info))
			{
				// Stderr is drained in the background while stdout is read, so a child that fills
				// one pipe cannot block while the other is being read.
				Task<string> Error = P.StandardError.ReadToEndAsync();
				string Output = P.StandardOutput.ReadToEnd();

				// After 60 seconds the test fails instead of hanging on a stuck run.
				Assert.True(P.WaitForExit(60000));
				ExitCode = P.ExitCode;

				// Stderr is appended after stdout, so lines from the two streams are not
				// interleaved.
				return Output + Error.Result;
			}
		}
	}
}
