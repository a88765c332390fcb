using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using ValvoVia.Terminal.Session;

namespace Drabedex.Tests;

// Macros (#send, #waitfor, #wait) fed with the session's text as IChTerminal does, and slow paste making them from text.
public class MacroTests
{
	private sealed class IChRun
	{
		public readonly BlockingCollection<string> Sent = new();
		public readonly ManualResetEventSlim Completed = new();
		public readonly IChMacro Macro;

		public IChRun() => Macro = new IChMacro((strText, bAppendNewLine) => Sent.Add(bAppendNewLine ? strText + "\n" : strText),
			enState => { if (enState == IChMacro.EnumState.Completed) Completed.Set(); });

		/// <summary>
		/// After 10 s a marker is returned, so a missing send fails the assertion instead of
		/// hanging.
		/// </summary>
		public string Next() => Sent.TryTake(out string strText, 10000) ? strText : "(nothing sent)";
		public bool NothingSentFor(int iMs) => !Sent.TryTake(out _, iMs);
	}

	[Fact]
	public void SendWaitForSend_WaitsForTheTextAcrossFeeds()
	{
		var run = new IChRun();
		// Comment lines and trailing comments are dropped; #send sends without a newline, a plain
		// line with one.
		run.Macro.Load(new MemoryStream(Encoding.UTF8.GetBytes("// log in\n#send user\n#waitfor \"Password:\"\n#send \"secret\" // quoted\nls -l // plain line\n")));
		Assert.True(run.Macro.Run());

		Assert.Equal("user", run.Next());
		Assert.True(run.NothingSentFor(300));
		run.Macro.Feed("Pass");
		Assert.True(run.NothingSentFor(300));
		// The match spans two feeds and ignores case: "Pass" plus "WORD: " matches "Password:".
		run.Macro.Feed("WORD: ");
		Assert.Equal("secret", run.Next());
		Assert.Equal("ls -l\n", run.Next());
		Assert.True(run.Completed.Wait(10000));
	}

	[Fact]
	public void Wait_TimesOutWhateverTextComesIn()
	{
		var run = new IChRun();
		run.Macro.Load(new MemoryStream(Encoding.UTF8.GetBytes("#wait 600\n#send done\n")));
		var stopwatch = Stopwatch.StartNew();
		Assert.True(run.Macro.Run());

		Assert.True(run.NothingSentFor(200));
		run.Macro.Feed("some output");
		Assert.Equal("done", run.Next());
		// 550 leaves timer slack under the 600 ms wait.
		Assert.True(stopwatch.ElapsedMilliseconds >= 550, $"sent after {stopwatch.ElapsedMilliseconds} ms");
		Assert.True(run.Completed.Wait(10000));
	}

	// The pane's stop (IChTerminal.EndMacro): a macro stopped in its wait sends nothing more and ends at once.
	[Fact]
	public void Abort_StopsTheRunningMacroInItsWait()
	{
		var run = new IChRun();
		run.Macro.Load(new MemoryStream(Encoding.UTF8.GetBytes("#send first\n#wait 5000\n#send second\n")));
		Assert.True(run.Macro.Run());

		Assert.Equal("first", run.Next());
		Thread.Sleep(500);
		Assert.True(run.Macro.IsRunning());
		run.Macro.Abort();
		// Well under the 5000 ms wait, so Abort cuts the wait short.
		Assert.True(run.Completed.Wait(2000));
		Assert.False(run.Macro.IsRunning());
		Assert.True(run.NothingSentFor(300));
	}

	// Each line waits until no data came in for the wait time; the stored wait time stays as the user set it.
	[Fact]
	public void SlowPaste_TimeMode_SendsLineByLineAfterQuiet()
	{
		var slowPaste = new IChSlowPaste(new IChSlowPaste.IChSettings { WaitTime = 300, TrimSpaces = true, UnescapeBackslash = true });
		for (int iRun = 0; iRun < 2; iRun++)
		{
			var run = new IChRun();
			// Spaces are trimmed, "\t" becomes a tab, CRLF and LF both end a line, and the last
			// line still gets "\n".
			Assert.True(slowPaste.AddMacroCommandFromText(run.Macro, "  a  \r\nb\\tc\nd"));
			Assert.Equal(300, slowPaste.SETTINGS.WaitTime);
			var stopwatch = Stopwatch.StartNew();
			Assert.True(run.Macro.Run());

			Assert.Equal("a\n", run.Next());
			Thread.Sleep(150);
			run.Macro.Feed("a: command not found");   // incoming data restarts the quiet time
			Assert.Equal("b\tc\n", run.Next());
			// The feed at 150 ms restarts the 300 ms quiet, so about 450 ms; 400 leaves slack.
			Assert.True(stopwatch.ElapsedMilliseconds >= 400, $"second line after {stopwatch.ElapsedMilliseconds} ms");
			Assert.Equal("d\n", run.Next());
			Assert.True(run.Completed.Wait(10000));
		}
	}

	[Fact]
	public void SlowPaste_TextMode_EachLineWaitsForThePrompt()
	{
		var slowPaste = new IChSlowPaste(new IChSlowPaste.IChSettings { NextLineTriggerType = IChSlowPaste.EnumNextLineTriggerType.Text, WaitText = "$ " });
		var run = new IChRun();
		Assert.True(slowPaste.AddMacroCommandFromText(run.Macro, "one\ntwo"));
		Assert.True(run.Macro.Run());

		Assert.Equal("one\n", run.Next());
		Assert.True(run.NothingSentFor(300));
		run.Macro.Feed("one\r\nuser@host:~$ ");
		Assert.Equal("two\n", run.Next());
		// After the last line the macro still waits for the prompt before it completes.
		Assert.False(run.Completed.Wait(300));
		run.Macro.Feed("$ ");
		Assert.True(run.Completed.Wait(10000));
	}

	// A #wait with a time, then #waitfor: the wait ends after its time and the text is then waited for.
	[Fact]
	public void Wait_BeforeWaitFor_EndsAfterItsTime()
	{
		var run = new IChRun();
		run.Macro.Load(new MemoryStream(Encoding.UTF8.GetBytes("#wait 300\n#waitfor ok\n#send done\n")));
		Assert.True(run.Macro.Run());
		// By now the 300 ms wait is over; the text fed afterwards still ends the #waitfor.
		Thread.Sleep(600);
		run.Macro.Feed("ok");
		Assert.Equal("done", run.Next());
		Assert.True(run.Completed.Wait(10000));
	}

	// The answer can come in before the send call returns (a fast peer, or the local echo): the #waitfor still sees it.
	[Fact]
	public void SendWaitFor_AnswerBeforeTheSendReturns_IsSeen()
	{
		var sent = new BlockingCollection<string>();
		IChMacro macro = null;
		// Feeds the answer from inside the send callback, before the send returns.
		macro = new IChMacro((strText, bAppendNewLine) => { sent.Add(strText); if (strText == "user") macro.Feed("Password: "); });
		macro.Load(new MemoryStream(Encoding.UTF8.GetBytes("#send user\n#waitfor Password:\n#send secret\n")));
		Assert.True(macro.Run());
		try
		{
			Assert.True(sent.TryTake(out string strFirst, 10000)); Assert.Equal("user", strFirst);
			Assert.True(sent.TryTake(out string strSecond, 10000), "the answer was lost"); Assert.Equal("secret", strSecond);
		}
		finally { macro.Abort(); }
	}
}
