// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model) and the client running on the
// desktop: the client's conversations and their modalities. AddConversation and
// RemoveConversation play the client's own part for the example and the tests.
using System;
using System.Collections.Generic;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityTypes
    {
        /// <summary>
        /// Only AudioVideo is defined here, whereas the SDK's ModalityTypes also names other kinds
        /// such as InstantMessage, and a conversation in this stub holds the audio modality alone.
        /// </summary>
        AudioVideo
    }

    public enum ModalityState
    {
        Disconnected,
        Connecting,
        Notified,
        Connected,
        OnHold,
        Forwarding
    }

    public enum ModalityDisconnectReason
    {
        None
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        internal ModalityStateChangedEventArgs(ModalityState newState)
        {
            NewState = newState;
        }

        public ModalityState NewState { get; private set; }
    }

    public class ConversationManager
    {
        private readonly List<Conversation> conversations = new List<Conversation>();

        internal ConversationManager()
        {
        }

        public IList<Conversation> Conversations
        {
            get
            {
                return conversations.AsReadOnly();
            }
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;
        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        /// <summary>
        /// A new conversation whose audio is in the given state: Notified rings, Disconnected is
        /// a message conversation and Connected is a call under way.
        /// </summary>
        public Conversation AddConversation(ModalityState audio)
        {
            var conversation = new Conversation(this, audio);
            conversations.Add(conversation);
            if (null != ConversationAdded)
            {
                ConversationAdded(this, new ConversationManagerEventArgs(conversation));
            }
            return conversation;
        }

        public void RemoveConversation(Conversation conversation)
        {
            if (conversations.Remove(conversation) && null != ConversationRemoved)
            {
                ConversationRemoved(this, new ConversationManagerEventArgs(conversation));
            }
        }
    }

    public class Conversation
    {
        internal Conversation(ConversationManager manager, ModalityState audio)
        {
            Manager = manager;
            Modalities = new Dictionary<ModalityTypes, Modality>
            {
                { ModalityTypes.AudioVideo, new AVModality(this, audio) }
            };
        }

        internal ConversationManager Manager { get; private set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }
    }

    public abstract class Modality
    {
        protected Modality(ModalityState state)
        {
            State = state;
        }

        public ModalityState State { get; private set; }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        protected void ChangeState(ModalityState newState)
        {
            State = newState;
            if (null != ModalityStateChanged)
            {
                ModalityStateChanged(this, new ModalityStateChangedEventArgs(newState));
            }
        }
    }
}
