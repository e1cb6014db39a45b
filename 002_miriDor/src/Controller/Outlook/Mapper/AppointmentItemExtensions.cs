/*
 * Maps Outlook appointments to CalendarItem entities and back. One reader builds a CalendarItem
 * from an interop AppointmentItem, using an inspector key for attachments, and a second reads a
 * Redemption RDOAppointmentItem, using an email address repository for attendees. Both convert
 * times, flags, importance and the velveto user properties in the same way.
 * CopyCalendarItemAttributes reverses those conversions onto a Redemption appointment and, when
 * given a namespace, writes the user properties the readers later look up. COM objects fetched
 * along the way are released through ComUtil once their values are copied.
 */
using System;
using miriDor.Model.Entities;
using miriDor.Utilities;
using Microsoft.Office.Interop.Outlook;
using System.Reflection;

namespace miriDor.Controller.Outlook.Mapper
{
    static class AppointmentItemExtensions
    {
        public static CalendarItem AsCalendarItemEntity(this AppointmentItem outlookItem, string inspectorKey)
        {
            CalendarItem calendarItem = new CalendarItem();


            calendarItem.subject = outlookItem.Subject;

            calendarItem.body = outlookItem.Body;

            // All-day items keep local wall-clock dates, and the end is moved back one day so that
            // endDate names the last day itself. For example, Start 5 May 00:00 and End 6 May
            // 00:00 become endDate 5 May 00:00. CopyCalendarItemAttributes adds the day back.
            if (outlookItem.AllDayEvent)
            {
                calendarItem.isAllDay = true;
                calendarItem.startDate = new DateTime(outlookItem.Start.Ticks, DateTimeKind.Local);
                calendarItem.endDate = new DateTime(outlookItem.End.Subtract(TimeSpan.FromDays(1)).Ticks, DateTimeKind.Local);
            }
            else
            {
                // Timed items are read from the UTC properties and stamped with Kind Utc, so that
                // the writer's ToLocalTime calls convert them correctly.
                calendarItem.startDate = new DateTime(outlookItem.StartUTC.Ticks, DateTimeKind.Utc);
                calendarItem.endDate = new DateTime(outlookItem.EndUTC.Ticks, DateTimeKind.Utc);
            }

            // When no reminder is set, the field keeps its default, and the writer treats 0 as "no
            // reminder".
            if (outlookItem.ReminderSet)
            {
                calendarItem.reminderMinutesBeforeStart = outlookItem.ReminderMinutesBeforeStart;
            }

            calendarItem.inspectorId = inspectorKey;
            calendarItem.location = outlookItem.Location;
            calendarItem.categoriesList = outlookItem.Categories;
            calendarItem.attendees = RDOMailItemExtensions.GetRecipients(outlookItem);
            calendarItem.attachments = inspectorKey.GetAttachments(outlookItem);
            
            // The Outlook importance is shifted up by one into CalendarItem.AppointmentImportance,
            // so Outlook 0 becomes 1 and 2 becomes 3. The writer subtracts the one again.
            calendarItem.importance = (CalendarItem.AppointmentImportance)(Enum.ToObject(typeof(CalendarItem.AppointmentImportance), (int)outlookItem.Importance + 1));
            calendarItem.responseStatus = (CalendarItem.AppointmentResponse)Enum.ToObject(typeof(CalendarItem.AppointmentResponse), (int)outlookItem.ResponseStatus);
            // Any meeting status other than zero marks the item as one the user can respond to;
            // the writer maps this flag back to a received meeting.
            if ((int)outlookItem.MeetingStatus != 0)
            {
                calendarItem.isResponsePossible = true;
            }

            if (outlookItem.Sensitivity == OlSensitivity.olPrivate)
            {
                calendarItem.isPrivate = true;
            }


            // The namespace and external id are taken only when both properties exist. The data
            // property is looked up only in that case, so data without an id is ignored. The
            // property names match those written by CopyCalendarItemAttributes.
            UserProperties userProps = outlookItem.UserProperties;
            UserProperty nsProp = userProps.Find("velvetoNamespace", Missing.Value);
            UserProperty idProp = userProps.Find("velvetoExternalId", Missing.Value);
            if (nsProp != null && idProp != null)
            {
                calendarItem.appNamespace = nsProp.Value;
                calendarItem.externalId = idProp.Value;
                // The properties are released as soon as their values are copied; the collection
                // itself gets a final release after all lookups.
                ComUtil.ReleaseObjects(idProp, nsProp);

                UserProperty dataProp = userProps.Find("velvetoExternalData", Missing.Value);
                if (dataProp != null)
                {
                    calendarItem.externalData = dataProp.Value;
                    ComUtil.ReleaseObjects(dataProp);
                }
            }

            ComUtil.FinalReleaseObject(userProps);
            
            calendarItem.globalAppointmentId = outlookItem.GlobalAppointmentID;
            calendarItem.entryId = outlookItem.EntryID;
            // The parent folder and store ids are read through the property accessor by the tags
            // as given. They are converted to strings by two different StringUtil helpers, and the
            // accessor is finally released afterwards.
            PropertyAccessor accessor = outlookItem.PropertyAccessor;
            calendarItem.parentEntryId = (dynamic)StringUtil.ByteArrayToString(accessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E090102"));
            calendarItem.storeId = (dynamic)StringUtil.ObjectArrayToString(accessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FFB0102"));
            ComUtil.FinalReleaseObject(accessor);

            return calendarItem;
        }


        /// <summary>
        /// Unlike the interop reader, this one keeps HTML bodies, takes attendees from the
        /// repository, and sets no inspectorId or attachments.
        /// </summary>
        public static CalendarItem AsCalendarItemEntity(this Redemption.RDOAppointmentItem nativeAppointment, IEmailAddressRepository repo, Redemption.IRDOSession session)
        {
            CalendarItem calendarItem = new CalendarItem();
            calendarItem.subject = nativeAppointment.Subject;

            // isHtmlBody records the HTML format so that the writer can restore it with HTMLBody
            // and BodyFormat.
            if (nativeAppointment.BodyFormat == (int)Redemption.rdoBodyFormat.olFormatHTML)
            {
                calendarItem.isHtmlBody = true;
                calendarItem.body = nativeAppointment.HTMLBody;
            }
            else
            {
                calendarItem.body = nativeAppointment.Body;
            }

            if (nativeAppointment.AllDayEvent)
            {
                calendarItem.isAllDay = true;
                calendarItem.startDate = new DateTime(nativeAppointment.Start.Ticks, DateTimeKind.Local);
                calendarItem.endDate = new DateTime(nativeAppointment.End.Subtract(TimeSpan.FromDays(1)).Ticks, DateTimeKind.Local);
            }
            else
            {
                calendarItem.startDate = new DateTime(nativeAppointment.StartUTC.Ticks, DateTimeKind.Utc);
                calendarItem.endDate = new DateTime(nativeAppointment.EndUTC.Ticks, DateTimeKind.Utc);
            }

            if (nativeAppointment.ReminderSet)
            {
                calendarItem.reminderMinutesBeforeStart = nativeAppointment.ReminderMinutesBeforeStart;
            }

            calendarItem.location = nativeAppointment.Location;
            calendarItem.categoriesList = nativeAppointment.Categories;
            calendarItem.attendees = repo.QueryEmailAddresses(nativeAppointment, session, false);

            // Uses the same +1 importance shift as the interop reader.
            calendarItem.importance = (CalendarItem.AppointmentImportance)(Enum.ToObject(typeof(CalendarItem.AppointmentImportance), nativeAppointment.Importance + 1));
            calendarItem.responseStatus = (CalendarItem.AppointmentResponse)Enum.ToObject(typeof(CalendarItem.AppointmentResponse), (int)nativeAppointment.ResponseStatus);
            if ((int)nativeAppointment.MeetingStatus != 0)
            {
                calendarItem.isResponsePossible = true;
            }

            if (nativeAppointment.Sensitivity == (int)Redemption.rdoSensitivity.olPrivate)
            {
                calendarItem.isPrivate = true;
            }

            var userProps = nativeAppointment.UserProperties;
            Redemption.RDOUserProperty nsProp = ((Redemption.IRDOUserProperties)userProps).Find("velvetoNamespace", Missing.Value);
            Redemption.RDOUserProperty idProp = ((Redemption.IRDOUserProperties)userProps).Find("velvetoExternalId", Missing.Value);
            
            if (nsProp != null && idProp != null)
            {
                calendarItem.appNamespace = nsProp.Value;
                calendarItem.externalId = idProp.Value;
                ComUtil.ReleaseObjects(idProp, nsProp);

                var dataProp = ((Redemption.IRDOUserProperties)userProps).Find("velvetoExternalData", Missing.Value);
                if (dataProp != null)
                {
                    calendarItem.externalData = dataProp.Value;
                    ComUtil.ReleaseObjects(dataProp);
                }
            }

            ComUtil.FinalReleaseObject(userProps);

            // The store is fetched only to read its entry id, and it is released once the ids are
            // copied.
            var store = (Redemption.RDOStore)nativeAppointment.Store;

            calendarItem.entryId = nativeAppointment.EntryID;
            calendarItem.parentEntryId = (dynamic)StringUtil.ObjectArrayToString(nativeAppointment[Redemption.MAPITags.PR_PARENT_ENTRYID]);
            calendarItem.storeId = (dynamic)StringUtil.ObjectArrayToString(store[Redemption.MAPITags.PR_STORE_ENTRYID]);
            calendarItem.globalAppointmentId = nativeAppointment.GlobalAppointmentID;

            ComUtil.ReleaseObjects(store);

            return calendarItem;
        }

        /// <summary>
        /// Copies calItem onto the appointment. When appNamespace is given, it also adds the
        /// external id, namespace and data user properties. It can modify calItem itself, and it
        /// throws on invalid all-day dates or a missing external id after earlier fields have
        /// already been written.
        /// </summary>
        public static void CopyCalendarItemAttributes(this CalendarItem calItem, Redemption.RDOAppointmentItem outlookAppointment, string appNamespace = null)
        {
            outlookAppointment.Subject = calItem.subject;
            if (calItem.isHtmlBody)
            {
                outlookAppointment.HTMLBody = calItem.body;
                outlookAppointment.BodyFormat = (int)Redemption.rdoBodyFormat.olFormatHTML;
            }
            else
            {
                outlookAppointment.Body = calItem.body;
            }

            if (calItem.isAllDay)
            {
                // A missing end on an all-day item is replaced by the start, making it a one-day
                // event; this writes into calItem.
                if (calItem.endDate.IsDateInitial())
                {
                    calItem.endDate = calItem.startDate;
                }

                // ToLocalTime treats a value of Kind Unspecified as UTC. Both converted times must
                // fall exactly at local midnight: a start that is local 00:00 passes, while local
                // 09:00 throws.
                DateTime from = calItem.startDate.ToLocalTime();
                DateTime to = calItem.endDate.ToLocalTime();

                if (from.TimeOfDay.Ticks != 0 || to.TimeOfDay.Ticks != 0)
                {
                    throw new Exception("CalendarItemMapper: Provided startDate and endDate needs to be local time 00:00 for allDay event");
                }

                // we always need to use Date property -> outlook bug
                outlookAppointment.End = to.AddDays(1);
                // End is one day past the inclusive end, which reverses the reader's subtraction.
                // Start and end both on 5 May 00:00 give Start 5 May and End 6 May.
                outlookAppointment.Start = from.Date;
                outlookAppointment["urn:schemas:calendar:alldayevent"] = true;

                // The named property's id is looked up and ORed with the constant shown. It then
                // receives the span between End and Start in whole minutes, which is 1440 for a
                // one-day event.
                int propertyId = outlookAppointment.GetIDsFromNames("{00062002-0000-0000-C000-000000000046}", 33299) | 0x00000003;
                outlookAppointment[propertyId] = (int)(outlookAppointment.End - outlookAppointment.Start).TotalMinutes;
            }
            else
            {
                outlookAppointment.StartUTC = calItem.startDate;
                // A timed item without an end is given a length of 15 minutes from its start.
                if (calItem.endDate.IsDateInitial())
                {
                    outlookAppointment.EndUTC = calItem.startDate.AddMinutes(15);
                }
                else
                {
                    outlookAppointment.EndUTC = calItem.endDate;
                }


            }
            // A value of 0 turns the reminder off, so a reminder exactly at start cannot be
            // requested this way.
            if (calItem.reminderMinutesBeforeStart != 0)
            {
                outlookAppointment.ReminderSet = true;
                outlookAppointment.ReminderMinutesBeforeStart = calItem.reminderMinutesBeforeStart;
            }
            else
            {
                outlookAppointment.ReminderSet = false;
            }
            outlookAppointment.Location = calItem.location;
            outlookAppointment.Categories = calItem.categoriesList;

            // Existing recipients are cleared and the attendees are added in order, so the
            // appointment ends up with exactly calItem.attendees.
            Redemption.RDORecipients recipients = outlookAppointment.Recipients;
            {
                recipients.Clear();
                foreach (var attendee in calItem.attendees)
                {
                    recipients.Add(attendee);
                }
            }
            ComUtil.ReleaseObjects(recipients);

            // The flag becomes a received meeting with no response requested; otherwise the item
            // is written as a non-meeting.
            if (calItem.isResponsePossible)
            {
                outlookAppointment.MeetingStatus = Redemption.rdoMeetingStatus.olMeetingReceived;
                outlookAppointment.ResponseRequested = false;
            }
            else
            {
                outlookAppointment.MeetingStatus = Redemption.rdoMeetingStatus.olNonMeeting;
            }

            // Sensitivity is written only when isPrivate is true; when it is false, the
            // appointment keeps its current sensitivity.
            if (calItem.isPrivate)
            {
                outlookAppointment.Sensitivity = (int)Redemption.rdoSensitivity.olPrivate;
            }
            {
                // Tagging requires a non-blank external id; the exception comes after all earlier
                // fields have been set.
                if (appNamespace != null)
                {
                    if (String.IsNullOrWhiteSpace(calItem.externalId))
                    {
                        throw new Exception("Appointment must supply external id!");
                    }

                    var userProperties = outlookAppointment.UserProperties;
                    Redemption.RDOUserProperty idProp = userProperties.Add("velvetoExternalId", Redemption.rdoUserPropertyType.olText, Missing.Value, Missing.Value);
                    Redemption.RDOUserProperty nsProp = userProperties.Add("velvetoNamespace", Redemption.rdoUserPropertyType.olText, Missing.Value, Missing.Value);
                    Redemption.RDOUserProperty dataProp = null;
                    idProp.Value = calItem.externalId;
                    nsProp.Value = appNamespace;

                    // The data property is added only for non-blank data, so dataProp may still be
                    // null when it is passed to ReleaseObjects.
                    if (!String.IsNullOrWhiteSpace(calItem.externalData))
                    {
                        dataProp = outlookAppointment.UserProperties.Add("velvetoExternalData", Redemption.rdoUserPropertyType.olText, Missing.Value, Missing.Value);
                        dataProp.Value = calItem.externalData;
                    }

                    ComUtil.ReleaseObjects(idProp, nsProp, dataProp, userProperties);
                }
                // Reverses the reader's +1 shift, so 3 becomes 2 and 1 becomes 0; an importance of
                // 0 is written as 1.
                outlookAppointment.Importance = ((int)calItem.importance == 0)? 1 : ((int)calItem.importance - 1);
            }
        }
    }
}
