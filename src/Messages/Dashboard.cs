/*
 * Data shapes for events and the mail sent about them: each event has questions, participants,
 * responses and per-user profiles. CvEvent holds a whole event. CvEventReq either names an event
 * by eventId or carries eventInfo, and adds a time window, participants, one participant's
 * response and answers, and an operation string. CvEventResp returns one event or a list of
 * events, with canEdit and mailsSent. Answers point to questions through questionId, and mail
 * templates are looked up by string key.
 */
using System;
using System.Collections.Generic;
using AppMsg;

namespace Dashboard
{
    public class CvEvent
    {
        public int eventId;
        public string title;
        public string description;
        public string location;
        public string image;
        public int ownerId;
        public DateTime startTime;
        public DateTime endTime;
        public List<CvEventQuestion> questions;
        public List<CvEventParticipant> participants;
        /// <summary>
        /// Uses the same CvEventParticipant shape as participants, so each response fills that
        /// type's response and answers fields.
        /// </summary>
        public List<CvEventParticipant> responses;
        public List<CvEventUserProfile> profiles;
        public Dictionary<string, MailDetails> mailTemplates;
    }

    public class CvEventQuestion
    {
        public int questionId;
        public string question;
        public List<string> options;
    }

    public class CvEventParticipant
    {
        public int userId;
        public int groupId;
        public string name;
        public string email;
        public string response;
        public List<CvEventAnswer> answers;
    }

    public class CvEventAnswer
    {
        /// <summary>
        /// Refers to the questionId of one of the event's CvEventQuestion entries.
        /// </summary>
        public int questionId;
        public string answer;
    }

    public class CvEventUserProfile
    {
        public string userGuid;
        public string modifierGuid;
        public int groupId;
        public string tags;
        public int isFavorite;
        public int notificationCode;
        public int status;
    }

    public class CvEventReq
    {
        public int eventId;
        public CvEvent eventInfo;
        public DateTime fromTime;
        public DateTime toTime;
        public List<CvEventParticipant> participants;
        public string response;
        public List<CvEventAnswer> answers;
        public string operation;
        public Dictionary<string, MailDetails> mailTemplates;
    }

    public class CvEventResp : GenericResp
    {
        public CvEvent eventInfo;
        public List<CvEvent> events;
        public List<CvEventParticipant> participants;
        public List<CvEventQuestion> questions;
        public Dictionary<string, MailDetails> mailTemplates;
        public CvEventUserProfile profile;
        public bool canEdit;
        public int mailsSent;
    }

    public class MailDetails
    {
        /// <summary>
        /// eventId ties the mail to a CvEvent, and to holds the recipients' addresses.
        /// </summary>
        public int eventId;
        public List<string> to;
        public string subject;
        public string body;
    }

    /// <summary>
    /// The CommServ stub reads one value of this type from commcell.json as its SMTP settings.
    /// </summary>
    public class MailServerDetails
    {
        public string smtpServer;
        public int smtpPort;
        public string senderEmail;
        public string senderName;
    }
}
