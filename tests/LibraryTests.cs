/*
 * Tests the library parts that need no agent: JobStatus parsing of XML files, BuildVersion parsing
 * and comparison, ConnectionInfo defaults and cloning, Logger output through Trace listeners, and
 * DateTimeFormater's culture-dependent formats.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using TORTEVIO;
using Xunit;

namespace Tests
{
	public class JobStatusTests
	{
		/// <summary>
		/// Namespace URI of the job status elements; write binds it to the prefix a.
		/// </summary>
		const string ns = "urn:agent-management-data-structures";

		/// <summary>
		/// Wraps the body in a JobStatus root that declares the namespace, writes it to a new
		/// temporary file and returns the path.
		/// </summary>
		static string write(string body)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<JobStatus xmlns:a=\"" + ns + "\">" + body + "</JobStatus>");
			return file;
		}

		[Fact]
		public void LoadsResultErrorsAndDate()
		{
			// The date text has spaces around it, so load is expected to trim before parsing; the
			// error count comes from element text.
			string file = write("<a:result>COMPLETED_WITH_ERRORS</a:result><a:dateTime> 2026-12-01T10:30:00 </a:dateTime><a:errors>3</a:errors>");
			JobStatus status = JobStatus.load(file);
			Assert.Equal(JobStatus.ResultType.COMPLETED_WITH_ERRORS, status.result);
			Assert.Equal(3, status.errors);
			Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), status.getDateTime());
		}

		[Fact]
		public void MissingOrBrokenFileGivesNull()
		{
			// A file that does not exist and one with broken XML both give null rather than an
			// exception.
			Assert.Null(JobStatus.load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<JobStatus><a:result>");
			Assert.Null(JobStatus.load(file));
		}
	}

	public class BuildVersionTests
	{
		[Fact]
		public void ParsesPackedMinorAndPatchAndPrintsThemBack()
		{
			// "6.40.2595" gives minor 4 and patch 0 from "40", keeps "2595" as Postfix, and
			// ToString prints the same text back.
			BuildVersion v = new BuildVersion("6.40.2595");
			Assert.Equal(6, v.Major);
			Assert.Equal(4, v.Minor);
			Assert.Equal(0, v.Patch);
			Assert.Equal("2595", v.Postfix);
			Assert.Equal("6.40.2595", v.ToString());
			// Two parts leave no third piece, so parsing indexes past the end and throws.
			Assert.Throws<IndexOutOfRangeException>(() => new BuildVersion("6.40"));
		}

		[Fact]
		public void ComparesMajorMinorPatchButNotPostfix()
		{
			// Postfix is left out of comparison, so "a" and "b" compare equal.
			Assert.True(new BuildVersion("5.30.a") == new BuildVersion("5.30.b"));
			Assert.True(new BuildVersion(5, 2, 9) < new BuildVersion(5, 3, 0));
			Assert.True(new BuildVersion(6, 0, 0) > new BuildVersion(5, 9, 9));
			Assert.True(new BuildVersion(5, 3, 1) >= new BuildVersion(5, 3, 0));
			Assert.False(new BuildVersion(5, 3, 1) <= new BuildVersion(5, 3, 0));
			// Comparing with null gives not-equal instead of throwing.
			Assert.True(new BuildVersion(1, 0, 0) != null);
			Assert.Equal(new BuildVersion(1, 2, 3), new BuildVersion(1, 2, 3));
		}
	}

	public class ConnectionInfoTests
	{
		[Fact]
		public void DefaultsToLocalAgentAndClonesIndependently()
		{
			ConnectionInfo info = new ConnectionInfo();
			Assert.Equal("localhost", info.HostName);
			// The defaults point at localhost on port 808 without Windows auth.
			Assert.Equal(808, info.Port);
			Assert.False(info.UseWindowsAuth);
			Assert.True(info.IsLocalAgent);

			info.UserName = "backup";
			ConnectionInfo copy = (ConnectionInfo)info.Clone();
			copy.HostName = "127.0.0.1";
			Assert.True(copy.IsLocalAgent);
			copy.HostName = "server";
			copy.UserName = "other";
			Assert.False(copy.IsLocalAgent);
			// The clone is independent, so changes to the copy leave the original's host and user.
			Assert.Equal("localhost", info.HostName);
			Assert.Equal("backup", info.UserName);
			Assert.Equal("backup", ((ConnectionInfo)info.Clone()).UserName);
		}
	}

	public class LoggerTests
	{
		[Fact]
		public void WritesTextAsItIsAndEveryExceptionOfTheChainToTheLogFile()
		{
			string file = Path.GetTempFileName();
			// The cleanup keeps only the first listener, which is right only if no other listener
			// was there before Initialize.
			foreach (TraceListener l in Trace.Listeners)
				Assert.IsType<DefaultTraceListener>(l);
			Logger.Initialize(file);
			try
			{
				Logger.WriteLine(TraceLevel.Error, "plain {text}");
				Logger.WriteLineNow(TraceLevel.Error, "timed {text}");
				// The outer message must come before the inner one, so Write logs the
				// InnerException chain from the outside in.
				Logger.Write(new InvalidOperationException("outer failure", new IOException("inner failure")));
				// Closing before reading flushes the log file and releases it.
				Logger.Close();
			}
			finally
			{
				for (int i = Trace.Listeners.Count - 1; i > 0; i--)
				{
					Trace.Listeners[i].Close();
					Trace.Listeners.RemoveAt(i);
				}
			}
			string text = File.ReadAllText(file);
			Assert.Contains("plain {text}", text);
			// WriteLineNow puts a time and ": " before the text, and braces are never treated as
			// format placeholders.
			Assert.Contains(": timed {text}", text);
			Assert.Contains("Exception: ", text);
			Assert.True(text.IndexOf("outer failure") < text.IndexOf("inner failure"));
		}

		[Fact]
		public void DateTimeFormaterFollowsTheCurrentCulture()
		{
			// The thread culture is restored in finally so later tests on this thread keep their
			// culture.
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			try
			{
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				DateTime d = new DateTime(2026, 3, 4, 14, 5, 9);
				// Formats follow the current culture: en-US gives month first and 12-hour time,
				// de-DE gives 24-hour time.
				Assert.Equal("3/4/2026 2:05:09 PM", DateTimeFormater.getDateTime(d));
				Assert.Equal("2:05 PM", DateTimeFormater.getShortTime(d));
				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				Assert.Equal("14:05", DateTimeFormater.getShortTime(d));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = saved;
			}
		}
	}
}
