/*
 * Event data for an alarm. The change set, vendor, login id and alarm id are fixed at
 * construction. Video and image attachments are added afterwards as (int, string) pairs and can be
 * read separately or merged.
 */
using System;
using System.Collections.Generic;
using BRAVANIA;
using BRAVANIA.Common.Utils;

namespace DeviceLib.Events {
    public class GenericEventArgs : EventArgs {
        public List<Tuple<int, bool, int>> Changeset { get; private set; }
        public List<Tuple<int, string>>? VideoAttachments { get; private set; }
        public List<Tuple<int, string>>? ImageAttachments { get; private set; }
        /// <summary>
        /// Builds a new list on every read, with videos before images. With no attachments the list
        /// is empty rather than null, and changing it leaves the stored lists untouched.
        /// </summary>
        public List<Tuple<int, string>> AllMediaAttachments {
            get {
                List<Tuple<int, string>> result = new List<Tuple<int, string>>();
                if (VideoAttachments != null) {
                    result.AddRange(VideoAttachments);
                }
                if (ImageAttachments != null) {
                    result.AddRange(ImageAttachments);
                }
                return result;
            }
        }
        public DeviceVendorEnum Vendor { get; private set; }
        public object LoginId { get; private set; }
        public string AlarmUniqueId { get; private set; }
        private readonly object attachmentsLock = new object();
        public GenericEventArgs(List<Tuple<int, bool, int>> changeset, DeviceVendorEnum vendor, object loginId, string alarmUniqueId) {
            Changeset = changeset;
            Vendor = vendor;
            LoginId = loginId;
            AlarmUniqueId = alarmUniqueId;
        }

        /// <summary>
        /// The list is created on the first attachment, under a lock so that two first
        /// attachments share one list, and VideoAttachments and ImageAttachments read as null until
        /// something is attached. Each Add then runs under a lock on its own list.
        /// </summary>
        public void AttachVideo(Tuple<int, string> videoAttachment) {
            lock (attachmentsLock) {
                if (VideoAttachments == null) {
                    VideoAttachments = new List<Tuple<int, string>>();
                }
            }

            lock (VideoAttachments) {
                VideoAttachments.Add(videoAttachment);
            }
        }

        /// <summary>
        /// Follows the same pattern as AttachVideo, for the image list.
        /// </summary>
        public void AttachImage(Tuple<int, string> imageAttachment) {
            lock (attachmentsLock) {
                if (ImageAttachments == null) {
                    ImageAttachments = new List<Tuple<int, string>>();
                }
            }

            lock (ImageAttachments) {
                ImageAttachments.Add(imageAttachment);
            }
        }
    }
}
