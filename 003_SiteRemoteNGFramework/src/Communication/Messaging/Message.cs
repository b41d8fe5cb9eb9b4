/*
 * Base message model: a hint, an id, a target, an address, timestamps and ordered, named text
 * contents. Target, Address and the contents are kept out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageContent
    {
        public string Name { get; set; }

        public string Body { get; set; }
    }

    public abstract class Message
    {
        protected Message()
        {
            CreationDate = DateTime.UtcNow;
            Contents = new List<MessageContent>(1);
        }

        protected Message(int messageId, string hintText, string address, string target, params MessageContent[] contents)
            : this()
        {
            // The target must be non-empty. The given contents array replaces the empty list set
            // by the parameterless constructor.
            Microsoft.Requires.NotNullOrEmpty(target, "target");

            Contents = contents;
            Id = messageId;
            Target = target;
            Hint = hintText;
            Address = address;
        }

        [JsonIgnore]
        public IEnumerable<MessageContent> Contents { get; set; }

        [JsonIgnore]
        public string Content
        {
            get
            {
                // Returns the first content's body, or null when there are no contents.
                if (!Contents.Any())
                {
                    return null;
                }
                return Contents.First().Body.ToString();
            }
        }

        public DateTimeOffset CreationDate { get; set; }

        public string Hint { get; set; }

        public int Id { get; set; }

        [JsonIgnore]
        public string Target { get; set; }

        [JsonIgnore]
        public string Address { get; set; }

        public DateTimeOffset ReceivedDate { get; set; }

        /// <summary>
        /// When Contents is a List, the new content is appended in place. Otherwise, as with the
        /// array the constructor sets, the contents are copied into a new list one larger and that
        /// list is swapped in, so the earlier array stays unchanged.
        /// </summary>
        public void AddContent(string name, string content)
        {
            List<MessageContent> contentList;
            if (Contents is List<MessageContent>)
            {
                contentList = (List<MessageContent>) Contents;
            }
            else
            {
                contentList = new List<MessageContent>(Contents.Count() + 1);
                contentList.AddRange(Contents);
            }
            contentList.Add(new MessageContent {Name = name, Body = content});
            Contents = contentList;
        }
    }
}
