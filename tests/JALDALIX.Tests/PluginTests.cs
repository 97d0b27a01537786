using System;
using System.IO;
using Xunit;

namespace JALDALIX.Tests
{
    /// <summary>Start and end of the plug-in, and the licence commands (the licence server always refuses).</summary>
    public class PluginTests
    {
        [Fact]
        public void Host_start_runs_Initialize_past_the_ribbon_and_QUIT_runs_Terminate()
        {
            var console = Console.Out; var sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                var h = TestHost.Start("QUIT");
                // The updater step comes after the ribbon step, which fails inside its own try under Mono.
                Assert.Contains("[JALDALIX] no update server.", sw.ToString());
                Assert.True(h.Quit);
            }
            finally { Console.SetOut(console); }
        }

        [Fact]
        public void LTTLICS_shows_the_hardware_id_and_no_licence()
        {
            var h = TestHost.Start("LTTLICS");
            Assert.Matches(@"HWID: \w{4}-\w{4}-\w{4}-\w{4}", h.Output);
            Assert.Contains("Trạng thái: Chưa có bản quyền", h.Output);
            Assert.False(Lics.CheckAll());
        }

        [Fact]
        public void LTTACTIVATE_refuses_a_made_up_offline_or_online_key()
        {
            var h = TestHost.Start("LTTACTIVATE", "MIVELIA1-OFF-123", "LTTACTIVATE", "ABCD-EFGH", "?");
            Assert.Equal(2, h.Output.Split(new[] { "Kích hoạt thất bại" }, StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("Kích hoạt thành công", h.Output);
        }
    }
}
