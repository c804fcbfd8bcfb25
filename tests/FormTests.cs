using System;
using System.Linq;
using System.Windows.Forms;
using BridaTix.Stubs;
using EnvDTE;
using Xunit;

namespace BridaTix.Tests
{
    /// <summary>
    /// The window's start, its message filter, and the toolbox work against the DTE stand-in.
    /// </summary>
    public class FormTests
    {
        [Fact]
        public void StartShowsTheWindowRegistersTheFilterAndStartsTheTimer()
        {
            using (TbxForm form = new TbxForm())
            {
                Assert.Equal(16, form.Icon.Width);
                // Load runs TbxForm_Load first; the timer is stopped before its tick starts the work.
                Timer timer = (Timer)Internals.Get(form, "timer1");
                bool timerStarted = false;
                form.Load += (sender, e) => { timerStarted = timer.Enabled; timer.Enabled = false; };
                form.Show();
                Assert.True(timerStarted);
                Assert.Equal("Loading DTE...", ((Label)Internals.Get(form, "lblStatus")).Text);
                Assert.StartsWith("This process may trigger a Help System Update.", ((Label)Internals.Get(form, "lblInfo")).Text);
                object[] args = { null, null };
                typeof(TbxForm).GetMethod("CoRegisterMessageFilter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
                Assert.Same(form, args[1]);
                form.Close();
            }
        }

        [Fact]
        public void MessageFilterRetriesOnlyBusyCallsAndAcceptsTheRest()
        {
            using (TbxForm form = new TbxForm())
            {
                Assert.Equal(200, form.RetryRejectedCall(IntPtr.Zero, 0, 2));
                Assert.Equal(-1, form.RetryRejectedCall(IntPtr.Zero, 0, 1));
                Assert.Equal(0, form.HandleInComingCall(0, IntPtr.Zero, 0, IntPtr.Zero));
                Assert.Equal(2, form.MessagePending(IntPtr.Zero, 0, 0));
            }
        }

        [Theory]
        [InlineData(null, "General")]
        [InlineData("Dart.PowerTCP.Zip.Trial", "General,PowerTCP,PowerTCP (Free),PowerWEB,PowerWEB (Trial),PowerSNMP")]
        [InlineData("Dart.PowerTCP.Zip.Free", "General,PowerTCP,PowerTCP (Trial),PowerWEB,PowerWEB (Trial),PowerSNMP")]
        [InlineData("Dart.PowerTCP.Zip", "General,PowerTCP (Trial),PowerTCP (Free),PowerWEB,PowerWEB (Trial),PowerSNMP")]
        public void DeletingTabsKeepsOtherLinesAndEditions(string key, string kept)
        {
            DteStandIn vs = new DteStandIn();
            foreach (string name in new[] { "General", "PowerTCP", "PowerTCP (Trial)", "PowerTCP (Free)", "PowerWEB", "PowerWEB (Trial)", "PowerSNMP" })
                vs.Tabs.Add(name);
            DTE dte = StandIn.For<DTE>(vs);
            if (key == null)
                Shared.DeleteDartTabs(dte);
            else
                Shared.DeleteDartTabs(dte, key);
            Assert.Equal(kept, string.Join(",", vs.Tabs.All.Select(t => t.Name)));
        }

        [Fact]
        public void AddingComponentsFillsOneTabAndClosesEachDummyProject()
        {
            Internals.ResetShared();
            DteStandIn vs = new DteStandIn();
            vs.Tabs.Add("General");
            DTE dte = StandIn.For<DTE>(vs);
            using (TbxForm form = new TbxForm())
            {
                foreach (string path in new[] { "C:\\lib\\Dart.PowerTCP.Zip.dll", "C:\\lib\\Dart.PowerTCP.Mail.dll" })
                {
                    Internals.Call(form, "AddToolBoxItems", path, dte);
                    Assert.Equal(0, vs.Solution.Open);
                }
                Assert.Equal("Adding components from Dart.PowerTCP.Mail.dll ...", ((Label)Internals.Get(form, "lblStatus")).Text);
            }
            TabStandIn tab = vs.Tabs.All.Single(t => t.Name == "PowerTCP");
            Assert.Same(tab, vs.Tabs.Active);
            Assert.Equal(new[] { "PowerTCP\tC:\\lib\\Dart.PowerTCP.Zip.dll", "PowerTCP\tC:\\lib\\Dart.PowerTCP.Mail.dll" }, tab.Items.Select(i => i[0] + "\t" + i[1]));
            Assert.Equal(2, vs.Solution.Created.Count);
            Assert.All(vs.Solution.Created, p => Assert.Equal(System.IO.Path.Combine("ProjectTemplates", "CSharp", "WindowsApplication.zip"), p[0]));
        }
    }
}
