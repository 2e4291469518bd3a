/*
 * Tests drive the console's runspace wrapper directly. Each test creates a ps_runspace, waits for
 * its first prompt, passes a script to Start, waits again, and then checks the accumulated text in
 * buffer and the entries in History. WaitForPrompt polls the shared invocation state and buffer
 * every 50 ms. The last test builds the whole panel on an STA thread, raises Loaded, and then
 * clicks the stop element.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using UI.Body.Powershell;
using Xunit;

namespace UI.Tests
{
    public class RunspaceTests
    {
        // Waits until the script has finished and its prompt is written; fails after 30 s.
        private static void WaitForPrompt(Main.ps_runspace ps)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Polling goes on until the invocation has left Running and the buffer ends with a
            // prompt line. Either condition alone does not end the wait.
            while (ps.instance.InvocationStateInfo.State == PSInvocationState.Running || !ps.buffer.EndsWith(">\r\n"))
            {
                // The buffer is the failure message, so a timeout shows everything written so far.
                Assert.True(clock.ElapsedMilliseconds < 30000, ps.buffer);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void Console_opens_and_runs_a_script()
        {
            Main.ps_runspace ps = new Main.ps_runspace();
            WaitForPrompt(ps);
            string script = "'one'; write-host 'two' -NoNewline; write-host ' three'";
            ps.Start(script);
            WaitForPrompt(ps);
            // Expected layout: the prompt ends in "> ", then the echoed script, then each output
            // on its own line. "two" with -NoNewline and " three" join into one line.
            Assert.Contains(String.Format("> {0}\r\none\r\ntwo three\r\nPS ", script), ps.buffer);
            // History holds an empty entry before the first script.
            Assert.Equal(new[] { "", script }, ps.History);
            ps.Start("1+1; $null; 'after'");
            WaitForPrompt(ps);
            // The $null result writes nothing, so "after" directly follows "2".
            Assert.Contains("\r\n2\r\nafter\r\nPS ", ps.buffer);
        }

        [Fact]
        public void Errors_are_written_and_followed_by_a_prompt()
        {
            Main.ps_runspace ps = new Main.ps_runspace();
            WaitForPrompt(ps);
            ps.Start("nosuchcmd");
            WaitForPrompt(ps);
            Assert.Contains("At line:1 char:1", ps.buffer);
            Assert.Contains("CommandNotFoundException", ps.buffer);
            ps.Start("throw 'bad'");
            WaitForPrompt(ps);
            // A thrown message is followed directly by the next prompt.
            Assert.Contains("bad\r\nPS ", ps.buffer);
            ps.Start("'x'");
            WaitForPrompt(ps);
            Assert.Contains("> 'x'\r\nx\r\n", ps.buffer);
        }

        [Fact]
        public void Listing_shows_sub_folders_and_files()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "file.txt"), "12345");
            try
            {
                Main.ps_runspace ps = new Main.ps_runspace();
                WaitForPrompt(ps);
                ps.Start(String.Format("Get-ChildItem '{0}'", folder));
                WaitForPrompt(ps);
                // A folder row has a blank 20-character length column before its name.
                Assert.Contains(String.Format("{0,20}  sub\r\n", ""), ps.buffer);
                // The file holds 5 characters, so its row shows 5 right-aligned in 20 columns.
                Assert.Contains(String.Format("{0,20}  file.txt\r\n", 5), ps.buffer);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Start_while_a_script_runs_is_ignored()
        {
            Main.ps_runspace ps = new Main.ps_runspace();
            WaitForPrompt(ps);
            ps.Start("start-sleep 2");
            // This second Start comes while the sleep is still running and must be dropped rather
            // than queued.
            ps.Start("'late'");
            WaitForPrompt(ps);
            Assert.DoesNotContain("'late'", ps.History);
        }

        [Fact]
        public void History_numbers_each_entry_by_its_position()
        {
            Exception error = null;
            // WPF elements need an STA thread. Any failure is stored and rethrown on the test
            // thread with its original stack.
            Thread thread = new Thread(() =>
            {
                try
                {
                    Main main = new Main();
                    main.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
                    WaitForPrompt(main.psi_);
                    main.psi_.Start("'a'");
                    WaitForPrompt(main.psi_);
                    main.psi_.Start("'a'");
                    WaitForPrompt(main.psi_);
                    UIElement stop = (UIElement)main.FindName("PSState_Stop");
                    stop.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
                    // The listing numbers entries right-aligned in four columns. It starts from
                    // the empty entry 0 and keeps the repeated 'a'.
                    Assert.EndsWith("   0: \r\n   1: 'a'\r\n   2: 'a'\r\n", main.psi_.buffer);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
