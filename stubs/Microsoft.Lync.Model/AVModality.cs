// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model) and the client running on the
// desktop: a conversation's audio. Each call moves the state as the client would and raises
// ModalityStateChanged on the caller's thread; a call that the state does not allow is refused.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public class AVModality : Modality
    {
        private readonly Conversation conversation;

        internal AVModality(Conversation conversation, ModalityState state)
            : base(state)
        {
            this.conversation = conversation;
        }

        #region SDK Function

        public void Accept()
        {
            Require(ModalityState.Notified);
            ConnectHoldingOthers();
        }

        public void Reject(ModalityDisconnectReason reason)
        {
            Require(ModalityState.Notified);
            ChangeState(ModalityState.Disconnected);
        }

        public IAsyncResult BeginConnect(AsyncCallback callback, object state)
        {
            Require(ModalityState.Disconnected);
            ChangeState(ModalityState.Connecting);
            ConnectHoldingOthers();
            return Complete(callback, state);
        }

        public void EndConnect(IAsyncResult result)
        {
            End(result);
        }

        public IAsyncResult BeginHold(AsyncCallback callback, object state)
        {
            Require(ModalityState.Connected);
            ChangeState(ModalityState.OnHold);
            return Complete(callback, state);
        }

        public void EndHold(IAsyncResult result)
        {
            End(result);
        }

        public IAsyncResult BeginRetrieve(AsyncCallback callback, object state)
        {
            Require(ModalityState.OnHold);
            ConnectHoldingOthers();
            return Complete(callback, state);
        }

        public void EndRetrieve(IAsyncResult result)
        {
            End(result);
        }

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object state)
        {
            Require(ModalityState.Connecting, ModalityState.Connected, ModalityState.Forwarding, ModalityState.OnHold);
            ChangeState(ModalityState.Disconnected);
            return Complete(callback, state);
        }

        public void EndDisconnect(IAsyncResult result)
        {
            End(result);
        }

        #endregion

        #region Private Function

        private void Require(params ModalityState[] allowed)
        {
            if (!allowed.Contains(State))
            {
                throw new InvalidOperationException(string.Format("The client refuses this call while the audio is {0}.", State));
            }
        }

        /// <summary>
        /// The client holds one call at a time: its other connected call goes on hold first.
        /// </summary>
        private void ConnectHoldingOthers()
        {
            foreach (var other in conversation.Manager.Conversations.ToList())
            {
                var otherAudio = (AVModality)other.Modalities[ModalityTypes.AudioVideo];
                if (otherAudio != this && ModalityState.Connected == otherAudio.State)
                {
                    otherAudio.ChangeState(ModalityState.OnHold);
                }
            }
            ChangeState(ModalityState.Connected);
        }

        /// <summary>
        /// Here the operation is complete, and any callback has already run on the calling thread,
        /// before Begin returns, so Connecting and Connected are both raised inside BeginConnect;
        /// in the SDK the client finishes the operation later and calls back on another thread.
        /// </summary>
        private IAsyncResult Complete(AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource<AVModality>(state);
            completion.SetResult(this);
            if (null != callback)
            {
                callback(completion.Task);
            }
            return completion.Task;
        }

        private void End(IAsyncResult result)
        {
            var operation = result as Task<AVModality>;
            if (null == operation || operation.Result != this)
            {
                throw new ArgumentException("The result is not one of this modality's operations.", "result");
            }
        }

        #endregion
    }
}
