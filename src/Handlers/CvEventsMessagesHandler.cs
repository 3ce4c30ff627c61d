/*
 * Manages events kept in CommServ.Events: creating, editing and deleting them, their participants,
 * questions and responses, templated mails sent through MailServer, clones and per-user profiles.
 * The logged-in user from WebSessionInfo decides ownership and admin rights. Most methods resolve
 * the event through Id and Event, which prefer the request's eventId over eventInfo.eventId.
 * Participants can be users, groups or bare e-mail addresses; Expand flattens them into people,
 * each e-mail address once, for timelines, responses and mail. Failures come back inside
 * CvEventResp with errorCode 1 for bad input, 2 for not found and 3 for not allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dashboard;
using GALLANIX.WebServer.Services;
using Stubs;

namespace GALLANIX.WebServer.Handlers
{
    public class CvEventsMessagesHandler
    {
        /// <summary>
        /// The fallback subject and body for each mail kind. Mail indexes this dictionary directly,
        /// so any kind it is given must be listed here unless the event has its own template of
        /// that kind. The placeholders in braces are filled in by Fill.
        /// </summary>
        private static readonly Dictionary<string, MailDetails> DefaultTemplates = new Dictionary<string, MailDetails>
        {
            ["invitation"] = new MailDetails { subject = "Invitation: {title}", body = "Dear {name},\n\nYou are invited to {title} at {location}, from {startTime} to {endTime}.\n\n{description}" },
            ["selection"] = new MailDetails { subject = "Selected: {title}", body = "Dear {name},\n\nYou are selected for {title} at {location}, from {startTime} to {endTime}." },
            ["cancel"] = new MailDetails { subject = "Cancelled: {title}", body = "Dear {name},\n\n{title} at {location}, from {startTime} to {endTime}, is cancelled." }
        };

        private static CommServ CommServe => CommServ.Instance;

        /// <summary>
        /// Read from the session on every access, so it always reflects the current request's user.
        /// </summary>
        private static CommServ.User Me => WebSessionInfo.CurrentUser;

        #region Event lifecycle

        public CvEventResp CreateEvent(CvEventReq req)
        {
            var ev = req?.eventInfo;
            // A null request or event fails on the title check, which short-circuits before the
            // times are read. An end equal to the start is accepted; only an end before the start
            // is rejected.
            if (string.IsNullOrWhiteSpace(ev?.title) || ev.endTime < ev.startTime)
            {
                return Fail(1, "An event needs a title, and an end that is not before its start.");
            }
            // The id is cleared and the owner set to the current user, so the caller cannot choose
            // either. Responses and profiles always start empty, which is also what strips them
            // from clones.
            ev.eventId = 0;
            ev.ownerId = Me.id;
            ev.questions ??= new List<CvEventQuestion>();
            ev.participants ??= new List<CvEventParticipant>();
            ev.mailTemplates ??= new Dictionary<string, MailDetails>();
            ev.responses = new List<CvEventParticipant>();
            ev.profiles = new List<CvEventUserProfile>();
            NumberQuestions(ev);
            return new CvEventResp { eventInfo = CommServe.Events.Insert(ev) };
        }

        public CvEventResp EditEvent(CvEventReq req)
        {
            var ev = Event(req);
            var changes = req?.eventInfo;
            if (ev == null || !CanEdit(ev) || changes == null)
            {
                // A found event that fails the edit check, or a request without eventInfo, gets
                // error 3.
                return ev == null ? NotFound(Id(req)) : Fail(3, $"Event [{ev.eventId}] can't be edited by this user any more.");
            }
            // Null strings and a default DateTime mean "keep the current value", so a field can't
            // be cleared through this method. Participants and mail templates are not changed
            // here.
            ev.title = changes.title ?? ev.title;
            ev.description = changes.description ?? ev.description;
            ev.location = changes.location ?? ev.location;
            ev.startTime = changes.startTime == default ? ev.startTime : changes.startTime;
            ev.endTime = changes.endTime == default ? ev.endTime : changes.endTime;
            ev.questions = changes.questions ?? ev.questions;
            // Renumbering after a question list is replaced keeps the ids 1 to n in list order.
            NumberQuestions(ev);
            return new CvEventResp { eventInfo = ev };
        }

        public CvEventResp EditEventCheck(int eventId)
        {
            var ev = CommServe.Events.Find(eventId);
            // Lets a client ask in advance whether EditEvent would be allowed, using the same
            // CanEdit rule.
            return ev == null ? NotFound(eventId) : new CvEventResp { canEdit = CanEdit(ev) };
        }

        public CvEventResp DeleteEvent(CvEventReq req)
        {
            var ev = Event(req);
            // The owner or an admin may delete. Unlike editing, this is also allowed after the
            // event has ended.
            if (ev == null || !(ev.ownerId == Me.id || IsAdmin))
            {
                return ev == null ? NotFound(Id(req)) : Fail(3, $"Event [{ev.eventId}] can be deleted only by its owner.");
            }
            CommServe.Events.Delete(e => e.eventId == ev.eventId);
            return new CvEventResp();
        }

        // The events that the user owns or takes part in and that overlap the time window, in time order.
        public CvEventResp GetTimelineEvents(CvEventReq req)
        {
            // A default toTime means no upper bound, and a missing fromTime means
            // default(DateTime), so every event ending after it passes.
            var to = req?.toTime == default(DateTime) ? DateTime.MaxValue : req.toTime;
            // Overlap is strict on both sides. With a window from 10:00 to 12:00, an event from
            // 9:00 to 10:00 is left out and one from 11:30 to 13:00 is kept. Participation goes
            // through Expand, so members of an invited group see the event as well.
            var events = CommServe.Events.Where(e => e.startTime < to && e.endTime > (req?.fromTime ?? default) && (e.ownerId == Me.id || Expand(e.participants).Any(p => p.userId == Me.id)));
            return new CvEventResp { events = events.OrderBy(e => e.startTime).ToList() };
        }

        /// <summary>
        /// A user counts as admin when its capabilities contain "*".
        /// </summary>
        private static bool IsAdmin => Me.capabilities.Contains("*");

        /// <summary>
        /// Editing needs ownership or admin rights, and an event whose end is still after
        /// DateTime.UtcNow.
        /// </summary>
        private static bool CanEdit(CvEvent ev) => (ev.ownerId == Me.id || IsAdmin) && ev.endTime > DateTime.UtcNow;

        /// <summary>
        /// Ids follow list position, so reordering the questions changes their ids. Answers saved
        /// earlier keep the ids they had.
        /// </summary>
        private static void NumberQuestions(CvEvent ev)
        {
            for (int i = 0; i < ev.questions.Count; i++)
            {
                ev.questions[i].questionId = i + 1;
            }
        }

        #endregion

        #region Questions and responses

        public CvEventResp GetEventQuestions(CvEventReq req)
        {
            var ev = Event(req);
            return ev == null ? NotFound(Id(req)) : new CvEventResp { questions = ev.questions };
        }

        // The answer of a participant (the one the request names, else the logged-in user) and its
        // replies to the questions, in place of an earlier one.
        public CvEventResp RespondEvent(CvEventReq req)
        {
            var ev = Event(req);
            if (ev == null)
            {
                return NotFound(Id(req));
            }
            // Only the first participant the request names is used. It is matched by e-mail, or by
            // userId when that is positive; without one, the current user is matched by userId.
            var named = req.participants?.FirstOrDefault();
            // Candidates come from Expand, so a member of an invited group can respond. The
            // responder is a fresh object built by Expand, not an entry of ev.participants.
            var responder = Expand(ev.participants).FirstOrDefault(p => named == null ? p.userId == Me.id : p.email == named.email || (named.userId > 0 && p.userId == named.userId));
            var answers = req.answers ?? new List<CvEventAnswer>();
            // Every answer must name an existing questionId, otherwise nothing is stored.
            if (responder == null || answers.Any(a => !ev.questions.Any(q => q.questionId == a.questionId)))
            {
                return Fail(1, responder == null ? $"The responder is not a participant of event [{ev.eventId}]." : "An answer is to a question that the event does not have.");
            }
            responder.response = req.response;
            responder.answers = answers;
            // Responses are keyed by e-mail, so answering again replaces the earlier response
            // instead of adding a second one.
            ev.responses.RemoveAll(r => r.email == responder.email);
            ev.responses.Add(responder);
            return new CvEventResp { participants = ev.responses };
        }

        public CvEventResp getEventResponse(CvEventReq req)
        {
            var ev = Event(req);
            return ev == null ? NotFound(Id(req)) : new CvEventResp { participants = ev.responses };
        }

        public CvEventResp getNotRespondParticipant(CvEventReq req)
        {
            var ev = Event(req);
            // The people from Expand whose e-mail address appears in no response.
            return ev == null ? NotFound(Id(req)) : new CvEventResp { participants = Expand(ev.participants).Where(p => !ev.responses.Any(r => r.email == p.email)).ToList() };
        }

        public CvEventResp resetOldEventDetails(int eventId)
        {
            var ev = CommServe.Events.Find(eventId);
            // Only an event that has already ended can be reset. Its responses, together with
            // their answers, are cleared, while participants and profiles are kept.
            if (ev == null || ev.endTime > DateTime.UtcNow)
            {
                return ev == null ? NotFound(eventId) : Fail(3, $"Event [{eventId}] has not ended yet.");
            }
            ev.responses.Clear();
            return new CvEventResp { eventInfo = ev };
        }

        #endregion

        #region Participants

        public CvEventResp addParticipants(CvEventReq eventReq, string id)
        {
            // An id that does not parse is looked up as event 0. The not-found message then echoes
            // the raw string.
            var ev = CommServe.Events.Find(int.TryParse(id, out var eventId) ? eventId : 0);
            if (ev == null)
            {
                return NotFound(id);
            }
            // New skips entries the event already has. Unlike InviteMoreParticipants, no mail is
            // sent here.
            ev.participants.AddRange(New(ev, eventReq?.participants));
            return new CvEventResp { participants = ev.participants };
        }

        public CvEventResp getParticipants(string id)
        {
            var ev = CommServe.Events.Find(int.TryParse(id, out var eventId) ? eventId : 0);
            return ev == null ? NotFound(id) : new CvEventResp { participants = ev.participants };
        }

        public CvEventResp deleteParticipants(CvEventReq eventReq, string id)
        {
            var ev = CommServe.Events.Find(int.TryParse(id, out var eventId) ? eventId : 0);
            if (ev == null)
            {
                return NotFound(id);
            }
            // Each stored participant is compared with every requested one using Same, with the
            // stored one as the first argument.
            ev.participants.RemoveAll(p => (eventReq?.participants ?? new List<CvEventParticipant>()).Any(d => Same(p, d)));
            return new CvEventResp { participants = ev.participants };
        }

        public CvEventResp InviteMoreParticipants(CvEventReq req)
        {
            var ev = Event(req);
            if (ev == null)
            {
                return NotFound(Id(req));
            }
            // Only the participants that are actually new are invited. Each is expanded to people
            // before mailing, so a new group mails all of its members.
            var added = New(ev, req.participants);
            ev.participants.AddRange(added);
            return new CvEventResp { participants = ev.participants, mailsSent = Mail(ev, "invitation", Expand(added)) };
        }

        public CvEventResp getUserAndGroupSuggestions(string namePattern, int pageSize, string remoteCommcellName)
        {
            // This is a case-insensitive substring match, and a null pattern matches every name.
            bool Matches(string name) => name.Contains(namePattern ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            var found = CommServe.Users.Where(u => Matches(u.name)).Select(u => new CvEventParticipant { userId = u.id, name = u.name, email = u.email })
                .Concat(CommServe.UserGroups.Where(g => Matches(g.name)).Select(g => new CvEventParticipant { groupId = g.id, name = g.name }));
            // Users are listed before groups. A pageSize of 0 or less means no limit.
            return new CvEventResp { participants = found.Take(pageSize > 0 ? pageSize : int.MaxValue).ToList() };
        }

        // The participants that the event does not have yet.
        private static List<CvEventParticipant> New(CvEvent ev, List<CvEventParticipant> participants)
        {
            return (participants ?? new List<CvEventParticipant>()).Where(p => !ev.participants.Any(e => Same(e, p))).ToList();
        }

        private static bool Same(CvEventParticipant a, CvEventParticipant b)
        {
            // The kind of a decides the rule, so the order of the arguments matters. If a has
            // userId 5, any b with userId 5 matches. If a has only the e-mail x, then b must also
            // be a plain e-mail entry with x, so b with userId 5 and e-mail x does not match.
            return a.userId > 0 ? a.userId == b.userId : a.groupId > 0 ? a.groupId == b.groupId : a.email != null && a.email == b.email && b.userId == 0 && b.groupId == 0;
        }

        // The people that the participants stand for: the users, the users of the groups (nested
        // ones too) and the e-mail addresses, each once.
        private static List<CvEventParticipant> Expand(IEnumerable<CvEventParticipant> participants)
        {
            var list = participants.ToList();
            // User ids that Find does not resolve become null and are filtered out below. The scan
            // over all users for group membership runs only when some participant is a group.
            var users = list.Where(p => p.userId > 0).Select(p => CommServe.Users.Find(p.userId))
                .Concat(CommServe.Users.Where(u => list.Any(p => p.groupId > 0) && CommServe.GroupsOf(u.id).Any(g => list.Any(p => p.groupId == g.id))));
            // Users come before plain e-mail entries, so when both have the same address, GroupBy
            // keeps the user. A plain entry without a name is named after its e-mail address.
            // Every returned item is a new object.
            return users.Where(u => u != null).Select(u => new CvEventParticipant { userId = u.id, name = u.name, email = u.email })
                .Concat(list.Where(p => p.userId == 0 && p.groupId == 0 && !string.IsNullOrEmpty(p.email)).Select(p => new CvEventParticipant { name = p.name ?? p.email, email = p.email }))
                .GroupBy(p => p.email).Select(g => g.First()).ToList();
        }

        #endregion

        #region Mail

        public CvEventResp sendInvitation(CvEventReq req) => Send(req, "invitation", ev => Expand(ev.participants));

        public CvEventResp sendCancelMail(CvEventReq req) => Send(req, "cancel", ev => Expand(ev.participants));

        // To the participants that the request names, else to those whose response is the request's.
        public CvEventResp sendSelectionMail(CvEventReq req)
        {
            // Responses are already people, so they are not expanded again. They are picked by
            // equality with the request's response value.
            return Send(req, "selection", ev => req.participants?.Count > 0 ? Expand(req.participants) : ev.responses.Where(r => r.response == req.response).ToList());
        }

        public CvEventResp mailContentOperation(CvEventReq req)
        {
            var ev = Event(req);
            if (ev == null)
            {
                return NotFound(Id(req));
            }
            // Only the operation "save" writes: each given kind overwrites the event's template of
            // that kind. Any other operation just reads.
            if (req.operation == "save")
            {
                foreach (var template in req.mailTemplates ?? new Dictionary<string, MailDetails>())
                {
                    ev.mailTemplates[template.Key] = template.Value;
                }
            }
            // The defaults come first and the event's templates after them, so Last lets the
            // event's template win. If the event has its own "invitation", that one is returned,
            // while "selection" and "cancel" stay the defaults. Extra kinds of the event are
            // included too.
            return new CvEventResp { mailTemplates = DefaultTemplates.Concat(ev.mailTemplates).GroupBy(t => t.Key).ToDictionary(g => g.Key, g => g.Last().Value) };
        }

        public CvEventResp sendMail(MailDetails mailReq)
        {
            var ev = CommServe.Events.Find(mailReq?.eventId ?? 0);
            // A missing or empty address list gives error 1. With addresses present, the only
            // remaining failure is a positive eventId that does not resolve.
            if (mailReq?.to == null || mailReq.to.Count == 0 || (mailReq.eventId > 0 && ev == null))
            {
                return mailReq?.to?.Count > 0 ? NotFound(mailReq.eventId) : Fail(1, "A mail needs at least one address.");
            }
            // A single mail goes to all addresses together, so mailsSent is 1 whatever the count.
            // Without an event the text is sent unfilled, and with one, {name} is removed because
            // the name is null.
            MailServer.Instance.Send(CommServe.Smtp.senderEmail, mailReq.to, Fill(mailReq.subject, ev, null), Fill(mailReq.body, ev, null));
            return new CvEventResp { mailsSent = 1 };
        }

        public MailServerDetails getMailServerDetails() => CommServe.Smtp;

        private static CvEventResp Send(CvEventReq req, string kind, Func<CvEvent, List<CvEventParticipant>> recipients)
        {
            var ev = Event(req);
            return ev == null ? NotFound(Id(req)) : new CvEventResp { mailsSent = Mail(ev, kind, recipients(ev)) };
        }

        // Mails each recipient the event's template of that kind with the event's values filled in.
        private static int Mail(CvEvent ev, string kind, List<CvEventParticipant> recipients)
        {
            // The event's own template for the kind is used when present, otherwise the default.
            var template = ev.mailTemplates.GetValueOrDefault(kind) ?? DefaultTemplates[kind];
            // Each recipient gets a separate mail with its own name filled in. The count returned
            // is the number of recipients, not checked against the results of Send.
            recipients.ForEach(r => MailServer.Instance.Send(CommServe.Smtp.senderEmail, new[] { r.email }, Fill(template.subject, ev, r.name), Fill(template.body, ev, r.name)));
            return recipients.Count;
        }

        private static string Fill(string text, CvEvent ev, string name)
        {
            // A null event returns the text untouched, even when it is null. A null value, such as
            // a null name, removes its placeholder. {name} is replaced last, so a title containing
            // "{name}" also receives the recipient's name. The times use the "u" format, which
            // ends with Z.
            return ev == null ? text : (text ?? string.Empty).Replace("{title}", ev.title).Replace("{description}", ev.description).Replace("{location}", ev.location)
                .Replace("{startTime}", ev.startTime.ToString("u")).Replace("{endTime}", ev.endTime.ToString("u")).Replace("{name}", name);
        }

        #endregion

        #region Clone, image and profiles

        public CvEventResp CloneEvent(string eventTitle)
        {
            // The first event whose title matches exactly, case-sensitive, is cloned without
            // changes.
            var ev = CommServe.Events.FirstOrDefault(e => e.title == eventTitle);
            return ev == null ? Fail(2, $"No event is titled [{eventTitle}].") : Clone(ev, null);
        }

        public CvEventResp CloneEventByID(CvEventReq eventReq, string id)
        {
            var ev = CommServe.Events.Find(int.TryParse(id, out var eventId) ? eventId : 0);
            return ev == null ? NotFound(id) : Clone(ev, eventReq?.eventInfo);
        }

        public CvEventResp setImageForEvent(int eventId, string fileName)
        {
            var ev = CommServe.Events.Find(eventId);
            if (ev != null)
            {
                // Only the file name is stored on the event.
                ev.image = fileName;
            }
            return ev == null ? NotFound(eventId) : new CvEventResp { eventInfo = ev };
        }

        public CvEventResp ControlUserProfile(string userGuid, string modifierGuid, int eventId, int groupId, string tags, int isFavorite, int notificationCode, int status)
        {
            var ev = CommServe.Events.Find(eventId);
            // The user must exist in CommServe.Users, compared through the string form of its
            // guid.
            if (ev == null || !CommServe.Users.Any(u => u.guid.ToString() == userGuid))
            {
                return ev == null ? NotFound(eventId) : Fail(2, $"User [{userGuid}] does not exist.");
            }
            // Each user has at most one profile per event, and a new call replaces it entirely.
            ev.profiles.RemoveAll(p => p.userGuid == userGuid);
            var profile = new CvEventUserProfile { userGuid = userGuid, modifierGuid = modifierGuid, groupId = groupId, tags = tags, isFavorite = isFavorite, notificationCode = notificationCode, status = status };
            ev.profiles.Add(profile);
            return new CvEventResp { profile = profile };
        }

        // A new event of the user's, copied from the event with the changes given, without its
        // responses and profiles.
        private static CvEventResp Clone(CvEvent ev, CvEvent changes)
        {
            // A JSON round trip with fields included gives a deep copy, so the clone shares no
            // lists with the source. Questions, participants, mail templates and image carry over.
            var options = new JsonSerializerOptions { IncludeFields = true };
            var copy = JsonSerializer.Deserialize<CvEvent>(JsonSerializer.Serialize(ev, options), options);
            var req = new CvEventReq { eventInfo = copy };
            if (changes != null)
            {
                copy.title = changes.title ?? copy.title;
                copy.description = changes.description ?? copy.description;
                copy.location = changes.location ?? copy.location;
                copy.startTime = changes.startTime == default ? copy.startTime : changes.startTime;
                copy.endTime = changes.endTime == default ? copy.endTime : changes.endTime;
            }
            // CreateEvent gives the copy a new id, makes the current user its owner, clears
            // responses and profiles, and applies the same validation. A copy whose changed end
            // falls before its start is therefore rejected.
            return new CvEventsMessagesHandler().CreateEvent(req);
        }

        #endregion

        /// <summary>
        /// The request's eventId when positive, else eventInfo.eventId, else 0.
        /// </summary>
        private static int Id(CvEventReq req) => req?.eventId > 0 ? req.eventId : req?.eventInfo?.eventId ?? 0;

        private static CvEvent Event(CvEventReq req) => CommServe.Events.Find(Id(req));

        private static CvEventResp NotFound(object id) => Fail(2, $"Event [{id}] does not exist.");

        private static CvEventResp Fail(int errorCode, string errorMessage) => new CvEventResp { errorCode = errorCode, errorMessage = errorMessage };
    }
}
