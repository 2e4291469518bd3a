using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Threading;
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
            while (ps.instance.InvocationStateInfo.State == PSInvocationState.Running || !ps.buffer.EndsWith(">\r\n"))
            {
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
            Assert.Contains(String.Format("> {0}\r\none\r\ntwo three\r\nPS ", script), ps.buffer);
            Assert.Equal(new[] { "", script }, ps.History);
        }
    }
}
