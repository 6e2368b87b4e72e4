// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model), which talks to the running Lync
// client, a host program that is not here. Only what ContactCardDesktop's Window1 uses, kept in
// memory: contacts are made on lookup, presence is always Offline, and a sent message is written
// to the console. On Windows the real SDK takes its place.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Lync.Model
{
    public enum ContactAvailability { None = 0, Free = 3500, Busy = 6500, DoNotDisturb = 9500, Away = 15500, Offline = 18500 }

    public enum ContactInformationType { Availability }

    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message) { }
    }

    public class LyncClient
    {
        static readonly LyncClient client = new LyncClient();

        public ContactManager ContactManager { get; } = new ContactManager();
        public Conversation.ConversationManager ConversationManager { get; } = new Conversation.ConversationManager();

        /// <summary>
        /// The sideBySide argument is ignored and the same in-memory client always comes back; the
        /// real SDK reaches the running Lync client and throws when there is none.
        /// </summary>
        public static LyncClient GetClient(bool sideBySide) { return client; }

        public static Extensibility.Automation GetAutomation() { return new Extensibility.Automation(); }
    }

    public class Contact
    {
        internal Contact(string uri) { Uri = uri; }

        public string Uri { get; }

        // No presence service stands behind this stand-in, so every contact is offline.
        public object GetContactInformation(ContactInformationType type) { return ContactAvailability.Offline; }
    }

    public class ContactManager
    {
        public Group.GroupCollection Groups { get; } = new Group.GroupCollection();

        public Contact GetContactByUri(string uri)
        {
            // A new contact is added to the first group, so each new lookup grows Groups[0]; the
            // real ContactManager leaves the user's groups unchanged on lookup.
            Group.Group group = Groups[0];
            Contact contact = group.FirstOrDefault(c => c.Uri == uri);
            if (contact == null)
                group.Add(contact = new Contact(uri));
            return contact;
        }
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    public class Automation { }
}

namespace Microsoft.Lync.Model.Group
{
    public class Group : List<Contact> { }

    public class GroupCollection : List<Group>
    {
        internal GroupCollection() { Add(new Group()); }
    }
}

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityTypes { InstantMessage }

    public enum ModalityAction { SendInstantMessage }

    public enum InstantMessageContentType { PlainText }

    public class Modality { }

    public class MessageSentEventArgs : EventArgs { }

    public class IsTypingChangedEventArgs : EventArgs { }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        public Participant Participant { get; internal set; }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public Conversation Conversation { get; internal set; }
    }

    public class ConversationManager
    {
        public IList<Conversation> Conversations { get; } = new List<Conversation>();

        public Conversation AddConversation()
        {
            Conversation conversation = new Conversation();
            Conversations.Add(conversation);
            return conversation;
        }
    }

    public class Conversation
    {
        internal Conversation()
        {
            Modalities = new Dictionary<ModalityTypes, Modality> { { ModalityTypes.InstantMessage, new InstantMessageModality(this) } };
            Participants.Add(new Participant(this, null, true));
        }

        public IList<Participant> Participants { get; } = new List<Participant>();
        public IDictionary<ModalityTypes, Modality> Modalities { get; }

        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;

        public Participant AddParticipant(Contact contact)
        {
            Participant participant = new Participant(this, contact, false);
            Participants.Add(participant);
            ParticipantAdded?.Invoke(this, new ParticipantCollectionChangedEventArgs { Participant = participant });
            return participant;
        }
    }

    public class Participant
    {
        internal Participant(Conversation conversation, Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
            Modalities = new Dictionary<ModalityTypes, Modality> { { ModalityTypes.InstantMessage, new InstantMessageModality(conversation) } };
        }

        public Contact Contact { get; }
        public bool IsSelf { get; }
        public IDictionary<ModalityTypes, Modality> Modalities { get; }
    }

    public class InstantMessageModality : Modality
    {
        readonly Conversation conversation;

        internal InstantMessageModality(Conversation conversation) { this.conversation = conversation; }

        public event EventHandler<MessageSentEventArgs> InstantMessageReceived;
        public event EventHandler<IsTypingChangedEventArgs> IsTypingChanged;

        public bool CanInvoke(ModalityAction action)
        {
            return conversation.Participants.Any(p => !p.IsSelf);
        }

        /// <summary>
        /// Sending runs at once on the calling thread and calls the callback before
        /// BeginSendMessage returns, unlike the real SDK, which sends asynchronously.
        /// </summary>
        public IAsyncResult BeginSendMessage(IDictionary<InstantMessageContentType, string> message, AsyncCallback callback, object state)
        {
            string to = string.Join(", ", conversation.Participants.Where(p => !p.IsSelf).Select(p => p.Contact.Uri));
            Task send = new Task(s => Console.WriteLine("IM to " + to + ": " + message[InstantMessageContentType.PlainText]), state);
            send.RunSynchronously();
            callback?.Invoke(send);
            return send;
        }

        public void EndSendMessage(IAsyncResult result) { ((Task)result).Wait(); }
    }
}
