/*
 * Checks against a fresh MongoDB database that a stored webhook gets a non-empty ID and stays
 * listed as not sent until UpdateExecutionDate is called with that ID, after which the query
 * returns null with no error.
 */
using System;
using GarnoNor.Manager;
using SecureExchangesSDK.Models.Transport;
using Xunit;

namespace GarnoNor.Tests
{
    public class WebHookManagerTests
    {
        private readonly WebHookManager _manager = new WebHookManager(TestInstance.Create("WebHooks"));

        [Fact]
        public void A_stored_hook_is_pending_until_its_id_marks_it_sent()
        {
            Assert.Null(_manager.StoreWebHookToDB(new TalderaWebHook()));

            var pending = _manager.GetWebHooksNotSent(out Exception error);
            Assert.Null(error);
            var hook = Assert.Single(pending);
            Assert.NotEqual(Guid.Empty, hook.WebHookID);

            Assert.Null(_manager.UpdateExecutionDate(hook.WebHookID));
            Assert.Null(_manager.GetWebHooksNotSent(out error));
            Assert.Null(error);
        }
    }
}
