/*
 * OnVSTAMessage_TS raises OnVSTAMessage at once when its last argument is true, and otherwise
 * queues the message until the message loop is pumped.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using VstaIntegration;
using Xunit;

namespace VstaIntegration.Tests
{
    public class MessageTests
    {
        [Fact]
        public void SyncMessageArrivesAtOnceQueuedOneWhenPumpedNoneDuringHostCall()
        {
            VstaApplicationIntegration integration = new VstaApplicationIntegration();
            List<string> messages = new List<string>();
            integration.OnVSTAMessage += (text, type) => messages.Add(type + ":" + text);
            integration.OnVSTAMessage_TS("sync", 3, true);
            Assert.Equal(new[] { "3:sync" }, messages);
            integration.OnVSTAMessage_TS("queued", 4, false);
            Assert.Single(messages);
            Application.DoEvents();
            Assert.Equal(new[] { "3:sync", "4:queued" }, messages);
            // While a COMUSED scope wraps the integration, even a synchronous message raises no
            // event.
            using (new COMUSED(integration))
            {
                integration.OnVSTAMessage_TS("silent", 5, true);
            }
            Assert.Equal(2, messages.Count);
        }
    }
}
