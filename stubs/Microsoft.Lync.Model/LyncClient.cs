// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model) and the client running on the
// desktop, written from the calls that LyncCommunicateLib makes. Start, Exit, SignIn and SignOut
// play the client's own part for the example and the tests.
using System;
using Microsoft.Lync.Model.Conversation;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        SignedOut,
        SigningIn,
        SignedIn,
        SigningOut
    }

    public enum ClientCapabilities
    {
        AudioVideo = 1
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        internal ClientStateChangedEventArgs(ClientState newState)
        {
            NewState = newState;
        }

        public ClientState NewState { get; private set; }
    }

    public class LyncClient
    {
        #region Fields

        private static LyncClient runningClient;

        private LyncClient()
        {
            State = ClientState.SignedOut;
            ConversationManager = new ConversationManager();
        }

        public ClientState State { get; private set; }

        public ClientCapabilities Capabilities
        {
            get
            {
                return ClientCapabilities.AudioVideo;
            }
        }

        public ConversationManager ConversationManager { get; private set; }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
        public event EventHandler ClientDisconnected;

        #endregion

        #region SDK Function

        /// <summary>
        /// Attaches to the running client. The stand-in never hosts a client of its own, so
        /// hostClient is not looked at; with no client running it throws.
        /// </summary>
        public static LyncClient GetClient(bool hostClient)
        {
            if (null == runningClient)
            {
                throw new InvalidOperationException("The client is not running.");
            }
            return runningClient;
        }

        public static Automation GetAutomation()
        {
            return new Automation(GetClient(false));
        }

        #endregion

        #region Client Function

        /// <summary>
        /// The client starts, signed out; GetClient returns it until it exits.
        /// </summary>
        public static LyncClient Start()
        {
            runningClient = new LyncClient();
            return runningClient;
        }

        public void Exit()
        {
            runningClient = null;
            if (null != ClientDisconnected)
            {
                ClientDisconnected(this, EventArgs.Empty);
            }
        }

        public void SignIn()
        {
            ChangeState(ClientState.SigningIn);
            ChangeState(ClientState.SignedIn);
        }

        public void SignOut()
        {
            ChangeState(ClientState.SigningOut);
            ChangeState(ClientState.SignedOut);
        }

        private void ChangeState(ClientState newState)
        {
            State = newState;
            if (null != StateChanged)
            {
                StateChanged(this, new ClientStateChangedEventArgs(newState));
            }
        }

        #endregion
    }

    /// <summary>
    /// The client's windows: every conversation that the client holds has one.
    /// </summary>
    public class Automation
    {
        private readonly LyncClient client;

        internal Automation(LyncClient client)
        {
            this.client = client;
        }

        public ConversationWindow GetConversationWindow(Conversation.Conversation conversation)
        {
            return client.ConversationManager.Conversations.Contains(conversation) ? new ConversationWindow() : null;
        }
    }

    public class ConversationWindow
    {
        internal ConversationWindow()
        {
        }
    }
}
