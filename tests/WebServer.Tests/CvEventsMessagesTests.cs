/*
 * Exercises the event endpoints through two HttpClients from a shared WebApplicationFactory, one
 * for the admin role and one for the reviewer role. Replies are checked, and outgoing mail is read
 * back from the MailServer stub's outbox. Create posts an event with one question and two
 * participants, group 1 and an outside guest by email, starting a given number of days from now; a
 * negative number makes a past event. Titles carry a GUID so that Mails and the outbox filters
 * pick only the current test's mails. This matters because the mail stub is shared by every test
 * in the class.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Stubs;
using Xunit;

namespace WebServer.Tests
{
    public class CvEventsMessagesTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;
        private readonly HttpClient reviewer;

        public CvEventsMessagesTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
            this.reviewer = factory.Client(Api.Reviewer);
        }

        private async Task<(int id, string title)> Create(int days = 30)
        {
            string title = "event-" + Guid.NewGuid();
            var start = DateTime.UtcNow.AddDays(days);
            var questions = new[] { new { question = "Lunch?" } };
            var participants = new object[] { new { groupId = 1 }, new { email = "guest@example.test", name = "Guest" } };
            // The event ends one hour after it starts. The returned id is read from
            // eventInfo.eventId without checking errorCode.
            var resp = await this.admin.Post("CreateEvent", new { eventInfo = new { title, location = "Room 1", startTime = start, endTime = start.AddHours(1), questions, participants } });
            return (resp.GetProperty("eventInfo").Int("eventId"), title);
        }

        /// <summary>
        /// Lists only the first To address of each mail whose subject contains the title, sorted so
        /// the comparison does not depend on send order.
        /// </summary>
        private static string[] Mails(string title) => MailServer.Instance.Outbox.Where(m => m.subject.Contains(title)).Select(m => m.to[0]).OrderBy(t => t).ToArray();

        /// <summary>
        /// Sorted so the comparisons do not depend on the order participants come back in.
        /// </summary>
        private static string[] Emails(JsonElement resp) => resp.GetProperty("participants").EnumerateArray().Select(p => p.Str("email")).OrderBy(e => e).ToArray();

        private static int Error(JsonElement resp) => resp.Int("errorCode");

        [Fact]
        public async Task EventLifecycle()
        {
            var (id, title) = await Create();
            var (past, _) = await Create(-30);
            // An event with an empty title is expected to be rejected with code 1.
            Assert.Equal(1, Error(await this.admin.Post("CreateEvent", new { eventInfo = new { title = "" } })));
            // canEdit is true for the event 30 days ahead and false for the one 30 days past.
            Assert.True((await this.admin.Get($"EditEventCheck?eventId={id}")).GetProperty("canEdit").GetBoolean());
            Assert.False((await this.admin.Get($"EditEventCheck?eventId={past}")).GetProperty("canEdit").GetBoolean());
            // The reviewer's edit and delete are both refused with code 3. The admin's edit goes
            // through and returns the new location.
            Assert.Equal(3, Error(await this.reviewer.Post("EditEvent", new { eventId = id, eventInfo = new { location = "Room 9" } })));
            var edited = await this.admin.Post("EditEvent", new { eventId = id, eventInfo = new { location = "Room 2" } });
            Assert.Equal("Room 2", edited.GetProperty("eventInfo").Str("location"));
            // The window of 31 days either side covers both events. The check expects the past
            // event ahead of the future one in the list.
            var timeline = await this.reviewer.Post("GetTimelineEvents", new { fromTime = DateTime.UtcNow.AddDays(-31), toTime = DateTime.UtcNow.AddDays(31) });
            var ids = timeline.GetProperty("events").EnumerateArray().Select(e => e.Int("eventId")).ToList();
            Assert.True(ids.IndexOf(past) >= 0 && ids.IndexOf(past) < ids.IndexOf(id));
            Assert.Equal(3, Error(await this.reviewer.Post("DeleteEvent", new { eventId = id })));
            Assert.Equal(0, Error(await this.admin.Post("DeleteEvent", new { eventId = id })));
            // Once the event is deleted, asking for its questions gives code 2.
            Assert.Equal(2, Error(await this.admin.Post("GetEventQuestions", new { eventId = id })));
        }

        [Fact]
        public async Task ParticipantsRespondToTheQuestions()
        {
            var (id, _) = await Create();
            // The single question created by Create gets id 1.
            Assert.Equal(1, (await this.admin.Post("GetEventQuestions", new { eventId = id })).GetProperty("questions")[0].Int("questionId"));
            await this.reviewer.Post("RespondEvent", new { eventId = id, response = "yes", answers = new[] { new { questionId = 1, answer = "yes" } } });
            // An answer to the unknown question id 9 gives code 1, and so does the admin's
            // response, sent with no response value.
            Assert.Equal(1, Error(await this.reviewer.Post("RespondEvent", new { eventId = id, answers = new[] { new { questionId = 9 } } })));
            Assert.Equal(1, Error(await this.admin.Post("RespondEvent", new { eventId = id })));
            // Only the reviewer answered. The other recipients of group 1 plus the guest remain in
            // the list of those who have not responded.
            Assert.Equal(new[] { "reviewer@gallanix.test" }, Emails(await this.admin.Post("getEventResponse", new { eventId = id })));
            Assert.Equal(new[] { "analyst@corp.gallanix.test", "guest@example.test" }, Emails(await this.admin.Post("getNotRespondParticipant", new { eventId = id })));
        }

        [Fact]
        public async Task ParticipantsAreAddedRemovedAndInvited()
        {
            var (id, title) = await Create();
            // Adding user 1 brings the participant count from 2 to 3.
            await this.admin.Post($"event/{id}/participant", new { participants = new[] { new { userId = 1 } } });
            Assert.Equal(3, (await this.admin.Get($"event/{id}/participant")).GetProperty("participants").GetArrayLength());
            // HttpClient has no shortcut for a DELETE with a body, so the request message is built
            // by hand. Removing group 1 leaves 2 participants.
            var request = new HttpRequestMessage(HttpMethod.Delete, $"event/{id}/participant") { Content = System.Net.Http.Json.JsonContent.Create(new { participants = new[] { new { groupId = 1 } } }) };
            Assert.Equal(2, (await this.admin.SendAsync(request).Json()).GetProperty("participants").GetArrayLength());
            // The outbox is expected to hold a mail only for the new address, not for user 1, who
            // is already a participant.
            await this.admin.Post("InviteMoreParticipants", new { eventId = id, participants = new object[] { new { userId = 1 }, new { email = "late@example.test" } } });
            Assert.Equal(new[] { "late@example.test" }, Mails(title));
        }

        [Fact]
        public async Task MailsFillTheEventIntoItsTemplates()
        {
            var (id, title) = await Create();
            // Three mails go out for one group and one guest, so the group stands for two
            // recipients here. The guest's mail opens with the guest's name and mentions the room.
            Assert.Equal(3, (await this.admin.Post("sendInvitation", new { eventId = id })).Int("mailsSent"));
            Assert.Contains(MailServer.Instance.Outbox, m => m.subject == "Invitation: " + title && m.body.StartsWith("Dear Guest") && m.body.Contains("Room 1"));
            // The saved cancel template uses {title} and {location}. Each of the 3 cancel mails
            // must have them replaced with the event title and Room 1.
            await this.admin.Post("mailContentOperation", new { eventId = id, operation = "save", mailTemplates = new { cancel = new { subject = "Off: {title}", body = "{location} is free" } } });
            await this.admin.Post("sendCancelMail", new { eventId = id });
            Assert.Equal(3, MailServer.Instance.Outbox.Count(m => m.subject == "Off: " + title && m.body == "Room 1 is free"));
            // After one yes response, the selection mail for yes reaches exactly one recipient.
            await this.reviewer.Post("RespondEvent", new { eventId = id, response = "yes" });
            Assert.Equal(1, (await this.admin.Post("sendSelectionMail", new { eventId = id, response = "yes" })).Int("mailsSent"));
            // sendMail also fills {title} in the subject. A call with no event and no recipients
            // gives code 1.
            await this.admin.Post("sendMail", new { eventId = id, to = new[] { "x@example.test" }, subject = "About {title}" });
            Assert.Contains(MailServer.Instance.Outbox, m => m.subject == "About " + title);
            Assert.Equal(1, Error(await this.admin.Post("sendMail", new { subject = "nobody" })));
            Assert.Equal(25, (await this.admin.Get("getMailServerDetails")).Int("smtpPort"));
        }

        [Fact]
        public async Task ClonesCopyTheEventWithoutResponses()
        {
            // Cloning by title copies the event but not the reviewer's response. Cloning by id
            // with an eventInfo body overrides the location. An unknown title gives code 2.
            var (id, title) = await Create();
            await this.reviewer.Post("RespondEvent", new { eventId = id, response = "yes" });
            var byTitle = (await this.admin.Get($"CloneEvent?eventTitle={title}")).GetProperty("eventInfo");
            Assert.Equal((title, 0), (byTitle.Str("title"), byTitle.GetProperty("responses").GetArrayLength()));
            var byId = (await this.admin.Post($"event/{id}/clone", new { eventInfo = new { location = "Hall" } })).GetProperty("eventInfo");
            Assert.Equal("Hall", byId.Str("location"));
            Assert.Equal(2, Error(await this.admin.Get("CloneEvent?eventTitle=nosuchevent")));
        }

        [Fact]
        public async Task ImageResetAndProfileAreKeptOnTheEvent()
        {
            var (id, _) = await Create();
            var (past, _) = await Create(-30);
            // Both arguments travel in the query string; the posted body is null.
            Assert.Equal("hall.png", (await this.admin.PostAsync($"setImageForEvent?eventId={id}&fileName=hall.png", null).Json()).GetProperty("eventInfo").Str("image"));
            // Reset clears the responses of the past event, but is refused with code 3 for the
            // future one.
            await this.reviewer.Post("RespondEvent", new { eventId = past, response = "yes" });
            Assert.Equal(0, (await this.admin.PostAsync($"resetOldEventDetails?eventId={past}", null).Json()).GetProperty("eventInfo").GetProperty("responses").GetArrayLength());
            Assert.Equal(3, Error(await this.admin.PostAsync($"resetOldEventDetails?eventId={id}", null).Json()));
            string guid = "57ae8ff0-19ec-45a6-aaa0-66810f81f65b";
            // The GUID must name a seeded user. The profile keeps isFavorite = 1 for that user and
            // event, and an unknown user gives code 2.
            var profile = await this.admin.Get($"ControlUserProfile?userGuid={guid}&eventId={id}&tags=a&isFavorite=1");
            Assert.Equal(1, profile.GetProperty("profile").Int("isFavorite"));
            Assert.Equal(2, Error(await this.admin.Get($"ControlUserProfile?userGuid=nosuchuser&eventId={id}")));
        }

        [Fact]
        public async Task SuggestionsMatchUsersAndGroups()
        {
            // The upper-case pattern still matches the lower-case names, so matching ignores case.
            // The expected order puts the domain user ahead of the group. Pattern a with pageSize
            // 1 returns just one entry.
            var found = await this.admin.Get("getUserAndGroupSuggestions?namePattern=LY&pageSize=5");
            Assert.Equal(new[] { "CORP\\analyst", "analysts" }, found.GetProperty("participants").EnumerateArray().Select(p => p.Str("name")));
            Assert.Equal(1, (await this.admin.Get("getUserAndGroupSuggestions?namePattern=a&pageSize=1")).GetProperty("participants").GetArrayLength());
        }
    }
}
