/*
 * Serves the event feature: creating, editing, cloning, responding to and deleting events, and
 * managing participants. It also sends invitation, selection, cancellation and general mail, and
 * looks up mail server details and user or group suggestions. Every action hands its body, route
 * or query values unchanged to the single CvEventsMessagesHandler built in the constructor and
 * wraps the result in a 200 OK, so validation and all state changes live in the handler. Most
 * actions take a CvEventReq body, while the rest take query or route values.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using GALLANIX.WebServer.Attributes;
using Newtonsoft.Json;
using GALLANIX.WebServer.Filters;
using GALLANIX.WebServer.Utils;
using GALLANIX.WebServer.Helpers;
using GALLANIX.WebServer.Services;
using Dashboard;
using ApiMsg;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.DM2;

namespace GALLANIX.WebServer.Controllers
{
    public class CvEventsMessages : CVControllerBase
    {
        /// <summary>
        /// This get-only property can be assigned only in the constructor, and each action relies
        /// on it being set there.
        /// </summary>
        private CvEventsMessagesHandler cveventsMessagesHandler { get; }
        public CvEventsMessages(IServiceProvider provider) : base(provider)
        {
            this.cveventsMessagesHandler = new CvEventsMessagesHandler();
        }

        [HttpPost("CreateEvent")]
        public IActionResult CreateEvent([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.CreateEvent(req));
        }

        [HttpPost("EditEvent")]
        public IActionResult EditEvent([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.EditEvent(req));
        }

        /// <summary>
        /// eventId binds from the query string; if it is absent, model binding leaves the int at 0
        /// before the handler sees it.
        /// </summary>
        [HttpGet("EditEventCheck")]
        public IActionResult EditEventCheck([FromQuery] int eventId)
        {
            return this.Ok(cveventsMessagesHandler.EditEventCheck(eventId));
        }

        [HttpPost("RespondEvent")]
        public IActionResult RespondEvent([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.RespondEvent(req));
        }

        [HttpPost("DeleteEvent")]
        public IActionResult DeleteEvent([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.DeleteEvent(req));
        }

        [HttpPost("GetTimelineEvents")]
        public IActionResult GetTimelineEvents([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.GetTimelineEvents(req));
        }

        [HttpPost("GetEventQuestions")]
        public IActionResult GetEventQuestions([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.GetEventQuestions(req));
        }


        /// <summary>
        /// Only the event id and file name travel in the query; this action binds no file content.
        /// </summary>
        [HttpPost("setImageForEvent")]
        public IActionResult setImageForEvent([FromQuery] int eventId, [FromQuery] string fileName)
        {
            return this.Ok(cveventsMessagesHandler.setImageForEvent(eventId, fileName));
        }

        [HttpGet("getMailServerDetails")]
        public IActionResult getMailServerDetails()
        {
            return this.Ok(cveventsMessagesHandler.getMailServerDetails());
        }

        [HttpPost("resetOldEventDetails")]
        public IActionResult resetOldEventDetails([FromQuery] int eventId)
        {
            return this.Ok(cveventsMessagesHandler.resetOldEventDetails(eventId));
        }


        [HttpPost("mailContentOperation")]
        public IActionResult mailContentOperation([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.mailContentOperation(req));
        }

        [HttpPost("sendSelectionMail")]
        public IActionResult sendSelectionMail([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.sendSelectionMail(req));
        }
        [HttpPost("sendInvitation")]
        public IActionResult sendInvitation([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.sendInvitation(req));
        }
        [HttpPost("sendCancelMail")]
        public IActionResult sendCancelMail([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.sendCancelMail(req));
        }
        /// <summary>
        /// Looks up the source event by title from the query rather than by id, unlike the
        /// event/{id}/clone route below.
        /// </summary>
        [HttpGet("CloneEvent")]
        public IActionResult CloneEvent([FromQuery] string eventTitle)
        {
            return this.Ok(cveventsMessagesHandler.CloneEvent(eventTitle));
        }
        /// <summary>
        /// The id comes from the route segment as a string, alongside the CvEventReq body, and both
        /// are passed to the handler together.
        /// </summary>
        [HttpPost("event/{id}/clone")]
        public IActionResult CloneEventByID([FromBody] CvEventReq eventReq, string id)
        {
            return this.Ok(cveventsMessagesHandler.CloneEventByID(eventReq, id));
        }
        /// <summary>
        /// This template is shared with the GET and DELETE actions below; the HTTP verb alone
        /// decides which of the three runs.
        /// </summary>
        [HttpPost("event/{id}/participant")]
        public IActionResult addParticipants([FromBody] CvEventReq eventReq, string id)
        {
            return this.Ok(cveventsMessagesHandler.addParticipants(eventReq, id));
        }
        [HttpGet("event/{id}/participant")]
        public IActionResult getParticipants(string id)
        {
            return this.Ok(cveventsMessagesHandler.getParticipants(id));
        }
        /// <summary>
        /// This is a DELETE that carries a request body: the participant data arrives in CvEventReq
        /// while the event id comes from the route.
        /// </summary>
        [HttpDelete("event/{id}/participant")]
        public IActionResult deleteParticipants([FromBody] CvEventReq eventReq, string id)
        {
            return this.Ok(cveventsMessagesHandler.deleteParticipants(eventReq, id));
        }

        [HttpPost("InviteMoreParticipants")]
        public IActionResult InviteMoreParticipants([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.InviteMoreParticipants(req));
        }

        [HttpPost("getEventResponse")]
        public IActionResult getEventResponse([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.getEventResponse(req));
        }
        [HttpPost("getNotRespondParticipant")]
        public IActionResult getNotRespondParticipant([FromBody] CvEventReq req)
        {
            return this.Ok(cveventsMessagesHandler.getNotRespondParticipant(req));
        }

        [HttpPost("sendMail")]
        public IActionResult sendMail([FromBody] MailDetails mailReq)
        {
            return this.Ok(cveventsMessagesHandler.sendMail(mailReq));
        }

        /// <summary>
        /// All numeric query values bind as uint, so negative text does not bind, and each value is
        /// then cast to int for the handler. In the default unchecked context a value above
        /// int.MaxValue wraps, so 4294967295 becomes -1.
        /// </summary>
        [HttpGet("ControlUserProfile")]
        public IActionResult ControlUserProfile([FromQuery] string userGuid, [FromQuery] string modifierGuid, [FromQuery] uint eventId, [FromQuery] uint groupId, [FromQuery] string tags, [FromQuery] uint isFavorite, [FromQuery] uint notificationCode, [FromQuery] uint status)
        {
            return this.Ok(cveventsMessagesHandler.ControlUserProfile(userGuid, modifierGuid, (int)eventId, (int)groupId, tags, (int)isFavorite, (int)notificationCode, (int)status));
        }
        /// <summary>
        /// The values pass through as given, and a pageSize missing from the query reaches the
        /// handler as 0.
        /// </summary>
        [HttpGet("getUserAndGroupSuggestions")]
        public IActionResult getUserAndGroupSuggestions([FromQuery] string namePattern, [FromQuery] int pageSize, [FromQuery] string remoteCommcellName)
        {
            return this.Ok(cveventsMessagesHandler.getUserAndGroupSuggestions(namePattern, pageSize, remoteCommcellName));
        }
    }
}
