/*
 * Connects to the running Lync client to list contact addresses in a list box, report a contact's
 * availability and send instant messages. On load, listContacts walks the contact groups and fills
 * the shared users list, which Window_Loaded then binds to listBox1. contactStatus and sendMessage
 * both take a bare address and put "sip:" in front of it before the lookup. sendMessage reuses a
 * two-party conversation with the contact or creates a new one, then sends at once or waits for a
 * participant to join. The fields client, automation and RemoteUserUri are overwritten by
 * listContacts and sendMessage, and the conversation-added handler reads client and RemoteUserUri.
 */
namespace ContactCardDesktop {
   using System;
   using System.Windows;
   using Microsoft.Lync.Model;
   using Microsoft.Lync.Model.Extensibility;
   using System.Windows.Controls;
    using System.Collections.Generic;
    using System.Windows.Markup;
    using System.Collections;
    using System.Windows.Documents;
    using Microsoft.Lync.Model.Conversation;

    /// <summary>
    /// Declares the one status query the window exposes, returning a plain int rather than the Lync
    /// availability type.
    /// </summary>
    public interface PeldeRex
    {
        /// <summary>
        /// GET: Status for a specified URI
        /// </summary>
        int contactStatus(string userUri);
    }

    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window ,PeldeRex {
        /// <summary>
        /// Assigned by listContacts and sendMessage; conversationManager_ConversationAdded reads
        /// it, so one of those must run first.
        /// </summary>
        LyncClient client;
        Automation automation;

        /// <summary>
        /// Holds the "sip:"-prefixed address from the latest sendMessage call;
        /// conversationManager_ConversationAdded adds this contact as a participant.
        /// </summary>
        string RemoteUserUri = "";
        /// <summary>
        /// A contact that sits in several groups appears once per group, and each call to
        /// listContacts appends again without clearing.
        /// </summary>
        public List<String> users = new List<String>();


        public void listContacts()
        {
            automation = LyncClient.GetAutomation();
            client = LyncClient.GetClient(false);
            ContactManager cm = client.ContactManager;

            Microsoft.Lync.Model.Group.GroupCollection groups = cm.Groups;

            // Visits groups in order and, inside each, contacts by index, so URIs are appended
            // grouped by contact group.
            for (int i = 0; i < groups.Count; i++)
            {
                Microsoft.Lync.Model.Group.Group group = groups[i];

                for (int j = 0; j < group.Count; j++)
                {
                    Contact contact = group[j];
                    users.Add(contact.Uri);
                }

            }

        }
        /// <summary>
        /// GET: Status for a specified URI
        /// </summary>
        public int contactStatus(string userUri)
        {
            // For example, "user" becomes "sip:user", which is the form GetContactByUri is given
            // here.
            userUri = "sip:" + userUri;

            LyncClient localClient = LyncClient.GetClient(false);
            ContactManager cm = null;
            Contact c = null;
            ContactAvailability contactStatus;

            // Each step is guarded, so a null client, manager or contact falls through to the -1
            // result instead of being dereferenced.
            if (localClient != null) cm = localClient.ContactManager;

            if (cm != null) c = cm.GetContactByUri(userUri);

            if (c != null)
            {
                // GetContactInformation returns an object, so it is cast to ContactAvailability
                // before being converted to the int result.
                contactStatus = (ContactAvailability)c.GetContactInformation(ContactInformationType.Availability);
                // Callers receive the raw availability number, while -1 means the contact could
                // not be resolved.
                return (int)contactStatus;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// AsyncState is cast back to the modality, so every BeginSendMessage call here must pass
        /// im as its state argument. Only LyncClientException is caught and shown; other exceptions
        /// propagate.
        /// </summary>
        private void SendMessageCallback(IAsyncResult ar)
        {
            var modality = (Microsoft.Lync.Model.Conversation.InstantMessageModality)ar.AsyncState;
            
            try
            {
                modality.EndSendMessage(ar);
            }
            catch (LyncClientException lyncClientException)
            {
                MessageBox.Show("Lync Client Exception on EndSendMessage " + lyncClientException.Message);
            }
        }

        void ConversationTest_IsTypingChanged(object sender, IsTypingChangedEventArgs e)
        {
        }

        void ConversationTest_InstantMessageReceived(object sender, MessageSentEventArgs e)
        {
        }
        
        /// <summary>
        /// For any participant other than the local user, attaches IM listeners and sends the fixed
        /// text "Hello World".
        /// </summary>
        void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            Console.WriteLine("Participant Added Start");
            if (!e.Participant.IsSelf)
            {
                Console.WriteLine("Participant Added Middle");
                if (((Conversation)sender).Modalities.ContainsKey(ModalityTypes.InstantMessage))
                {
                    ((Microsoft.Lync.Model.Conversation.InstantMessageModality)e.Participant.Modalities[ModalityTypes.InstantMessage]).InstantMessageReceived +=
                       new EventHandler<Microsoft.Lync.Model.Conversation.MessageSentEventArgs>(ConversationTest_InstantMessageReceived);

                    ((Microsoft.Lync.Model.Conversation.InstantMessageModality)e.Participant.Modalities[ModalityTypes.InstantMessage]).IsTypingChanged +=
                       new EventHandler<IsTypingChangedEventArgs>(ConversationTest_IsTypingChanged);
                }

                Microsoft.Lync.Model.Conversation.Conversation conversation = (Microsoft.Lync.Model.Conversation.Conversation)sender;
                Microsoft.Lync.Model.Conversation.InstantMessageModality im = (Microsoft.Lync.Model.Conversation.InstantMessageModality)conversation.Modalities[Microsoft.Lync.Model.Conversation.ModalityTypes.InstantMessage];

                IDictionary<Microsoft.Lync.Model.Conversation.InstantMessageContentType, string> messageData = new Dictionary<Microsoft.Lync.Model.Conversation.InstantMessageContentType, string>();
                messageData.Add(Microsoft.Lync.Model.Conversation.InstantMessageContentType.PlainText,"Hello World");


                // If the modality cannot send yet, this handler sends nothing and does not retry.
                if (im.CanInvoke(Microsoft.Lync.Model.Conversation.ModalityAction.SendInstantMessage))
                {
                        im.BeginSendMessage(messageData, new AsyncCallback(SendMessageCallback), im);

                }

            }
            Console.WriteLine("Participant Added End");

            
        }


        /// <summary>
        /// The participant handler is subscribed before the remote contact is added, so that the
        /// add raises ParticipantAdded with the handler already attached.
        /// </summary>
        void conversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            Console.WriteLine("Conversation Added Start");
            e.Conversation.ParticipantAdded +=
                    new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantAdded);

            e.Conversation.AddParticipant(client.ContactManager.GetContactByUri(RemoteUserUri));
            Console.WriteLine("Conversation Added End");

        }

        public void sendMessage(string userUri, string message)
        {
            
            // Overwriting RemoteUserUri here also changes which contact
            // conversationManager_ConversationAdded will add.
            automation = LyncClient.GetAutomation();
            client = LyncClient.GetClient(false);
            RemoteUserUri = "sip:" + userUri;
            Microsoft.Lync.Model.Conversation.ConversationManager conversationManager = client.ConversationManager;

            //Check if conversation with user exists!
           

            Microsoft.Lync.Model.Conversation.Conversation conversation = null;
            IList<Microsoft.Lync.Model.Conversation.Conversation> conversations = conversationManager.Conversations;
            bool conversationExists = false;
            // The flag stops the loop at the first match. Only conversations with exactly two
            // participants are examined, so a three-person conversation that includes the contact
            // is passed over and a new conversation is created.
            for (int i = 0; i < conversations.Count && !conversationExists; i++ )
            {
                
                Microsoft.Lync.Model.Conversation.Conversation c = conversations[i];
                IList<Microsoft.Lync.Model.Conversation.Participant> prts = c.Participants;

                if (prts.Count == 2)
                {
                    // Only the participant at index 1 is compared with the address; the one at
                    // index 0 is not checked.
                    Microsoft.Lync.Model.Conversation.Participant p = prts[1];
                    Contact contact = p.Contact;
                    Console.WriteLine(contact.Uri);
                    // Ordinary string equality, so the stored URI must match the "sip:"-prefixed
                    // address exactly, including letter case.
                    if (contact.Uri == RemoteUserUri)
                    {
                        conversation = c;
                        conversationExists = true;
                    }
                }

            }



            if(!conversationExists)
            {
                // The new conversation gets the contact as a participant at once; whether IM can
                // be sent is checked only after that.
                conversation = conversationManager.AddConversation();
                conversation.AddParticipant(client.ContactManager.GetContactByUri(RemoteUserUri));
            } else
            {
                Console.WriteLine("Conversation Found");
            }



            Microsoft.Lync.Model.Conversation.InstantMessageModality im = (Microsoft.Lync.Model.Conversation.InstantMessageModality)conversation.Modalities[Microsoft.Lync.Model.Conversation.ModalityTypes.InstantMessage];

            IDictionary<Microsoft.Lync.Model.Conversation.InstantMessageContentType, string> messageData = new Dictionary<Microsoft.Lync.Model.Conversation.InstantMessageContentType, string>();
            messageData.Add(Microsoft.Lync.Model.Conversation.InstantMessageContentType.PlainText, message);


            // If the modality cannot send yet, for example while a new conversation is still
            // connecting, the message is sent once the other party has joined.
            if (im.CanInvoke(Microsoft.Lync.Model.Conversation.ModalityAction.SendInstantMessage))
            {
                im.BeginSendMessage(messageData, new AsyncCallback(SendMessageCallback), im);

            }
            else
            {
                // Declared as null first so that the lambda can refer to itself when it
                // unsubscribes.
                EventHandler<ParticipantCollectionChangedEventArgs> sendOnJoin = null;
                sendOnJoin = (sender, e) =>
                {
                    // Joins by the local user, or while sending is still not possible, are ignored
                    // and the handler stays attached. The first join that qualifies sends the
                    // captured messageData once and then removes the handler.
                    if (e.Participant.IsSelf || !im.CanInvoke(Microsoft.Lync.Model.Conversation.ModalityAction.SendInstantMessage))
                        return;
                    conversation.ParticipantAdded -= sendOnJoin;
                    im.BeginSendMessage(messageData, new AsyncCallback(SendMessageCallback), im);
                };
                conversation.ParticipantAdded += sendOnJoin;
            }
            
            // These checks only write diagnostic markers to the console and do not affect sending.
            if (client != null)
            {
                Console.WriteLine("IMAM CLIENT");

            }
            if (automation != null)
            {
                Console.WriteLine("IMAM AUTOMATION");
            }

            // This is printed once the send has been started, or set to start when the other party
            // joins, before it is known to have succeeded.
            Console.WriteLine("Message Sent");

        }
        public Window1() {
                    InitializeComponent();
        }
        /// <summary>
        /// Contacts are collected before ItemsSource is set, because a plain List does not notify
        /// the list box of items added later.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            listContacts();
            listBox1.ItemsSource = users;
        }

      

    }
}
