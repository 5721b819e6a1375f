/*
 * Checks against a MongoDB database that plan users are stored with the user encrypted, are read
 * back whole, and can be moved to another plan by email. It also checks that a record that cannot
 * be decrypted is skipped rather than failing the whole read. xUnit builds a new class instance
 * per test, so each test gets its own database from TestInstance.Create.
 */
using System;
using GarnoNor.Manager;
using GarnoNor.Models;
using GarnoNor.Models.Data;
using Microsoft.Graph;
using MongoDB.Driver;
using Xunit;

namespace GarnoNor.Tests
{
    public class PlanUserManagerTests
    {
        private readonly PlanUserManager _manager = new PlanUserManager(TestInstance.Create("PlanUsers"));

        [Fact]
        public void A_plan_user_is_stored_encrypted_read_back_and_moved_to_another_plan_by_email()
        {
            Assert.Null(_manager.AddPlanUser(new PlanUser(new User { Mail = "Ann.Lee@Example.com" }, "basic")));

            // The email differs from the stored one in case and surrounding spaces, so this update
            // succeeding and the plan reading "premium" shows the lookup trims and ignores case.
            Assert.Null(_manager.UpdatePlanUserPlanId("premium", "  ann.lee@example.COM "));

            var user = Assert.Single(_manager.GetAllPlanUsers(out Exception error));
            Assert.Null(error);
            Assert.Equal("Ann.Lee@Example.com", user.User.Mail);
            Assert.Equal("premium", user.PlanId);
            var stored = _manager.GetDataBase().GetCollection<PlanUserDBObj>("PlanUsers").Find(Builders<PlanUserDBObj>.Filter.Empty).First();
            // The raw document is read back and must not contain the name, which shows the user is
            // encrypted before it is written.
            Assert.DoesNotContain("Ann", stored.CryptedUser);
        }

        [Fact]
        public void A_user_without_mail_is_refused_and_a_record_that_cannot_be_opened_is_skipped()
        {
            // A User with no Mail makes AddPlanUser return a NullReferenceException rather than
            // throw it.
            Assert.IsType<NullReferenceException>(_manager.AddPlanUser(new PlanUser(new User(), "basic")));
            Assert.Null(_manager.AddPlanUser(new PlanUser(new User { Mail = "bob@example.com" }, "basic")));
            // Writes a record directly, bypassing the manager, whose content the reader cannot
            // decrypt; GetAllPlanUsers must drop it without setting error.
            _manager.GetDataBase().GetCollection<PlanUserDBObj>("PlanUsers").InsertOne(new PlanUserDBObj { CryptedUser = "AAAA", IV = new byte[16], PlanId = "basic" });

            var users = _manager.GetAllPlanUsers(out Exception error);

            Assert.Null(error);
            Assert.Equal("bob@example.com", Assert.Single(users).User.Mail);
        }
    }
}
