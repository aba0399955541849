/*
 * Tracks the conversations of the signed-in Lync client and turns two button presses, answer and
 * end, into audio/video actions on one chosen conversation. The state is a current call, a held
 * list and a message list. ClassifyAllConversations rebuilds them from each conversation's
 * audio/video state, and between presses the client, conversation-manager and one-shot modality
 * event handlers keep them up to date. Each button method first calls InitLyncClient and
 * reclassifies. It then targets the current call, else the most recently held call, and dispatches
 * through HandleAnswerCallConversation or HandleEndCallConversation to Begin/End calls wrapped by
 * AsyncOperationHandler. With no conversations at all it starts the client executable instead.
 */
using System;
using Microsoft.Lync.Model;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using System.Diagnostics;

namespace LyncCommunicateLib
{
    public class LyncCommunicateManager
    {
        #region Constants
        /// <summary>
        /// Registry subkey, opened under HKEY_LOCAL_MACHINE, whose default value holds the path of
        /// Lync.exe that LaunchSkypeForBusiness2016 starts.
        /// </summary>
        private const string Skype2016RegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Lync.exe";
        #endregion

        #region Fields

        /// <summary>
        /// Client attached by InitLyncClient or adopted from a SignedIn event. It is set back to
        /// null on disconnect, which makes the next InitLyncClient fetch a client again.
        /// </summary>
        private LyncClient CurrentLyncClient;
        /// <summary>
        /// The current call: a conversation whose audio/video state was connected, connecting or
        /// ringing when last classified or set by an event handler. It is null when there is none.
        /// </summary>
        private Conversation IncomingorCallingConversation;

        /// <summary>
        /// Set when a second call starts ringing while one is already current, so that the current
        /// one was pushed to the held list. EndCallButtonClickFunction reads it to restore that
        /// held call, and ConversationManager_ConversationRemoved clears it on the next removal.
        /// </summary>
        private bool IsExistForcedHoldOn;

        /// <summary>
        /// Snapshot of the client's conversations, taken at attach or sign-in and then patched by
        /// the add and remove handlers. It is null until the first successful InitLyncClient and
        /// again after a disconnect, and InitLyncClient treats null as a reason to reattach.
        /// </summary>
        private List<Conversation> AllConversationLst;
        /// <summary>
        /// Conversations with no active or held audio/video, such as chat-only conversations or
        /// calls that have ended.
        /// </summary>
        private List<Conversation> MsgConversationLst;
        /// <summary>
        /// Held calls in the order they were held. The last entry is the one the buttons retrieve
        /// or end.
        /// </summary>
        private List<Conversation> HoldConversationLst;

        /// <summary>
        /// True only when a client is attached, its Capabilities value is not -1 as an integer, and
        /// it is signed in. Most methods check this first, so they do nothing without a usable
        /// client.
        /// </summary>
        private bool IsLyncAvailable
        {
            get
            {
                return CurrentLyncClient != null
                        && (int)CurrentLyncClient.Capabilities != -1
                        && CurrentLyncClient.State == ClientState.SignedIn;
            }
        }

        /// <summary>
        /// Source name written with every log entry from this class.
        /// </summary>
        private string ClassName = typeof(LyncCommunicateManager).Name;

        #endregion
        #region Constructor/destructor

        /// <summary>
        /// Only the message and held lists are created here; the conversation snapshot comes from
        /// InitLyncClient. An exception inside the try is logged rather than rethrown, so the
        /// object is still built when no client is running.
        /// </summary>
        public LyncCommunicateManager()
        {
            try
            {
                MsgConversationLst = new List<Conversation>();
                HoldConversationLst = new List<Conversation>();

                InitLyncClient();
                Logger.Instance.Log(LogLevel.Info, ClassName, "LyncCommunicateManager()", "######## LyncCommunicateManager() ########");
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "LyncCommunicateManager()",
                    "######## LyncCommunicateManager exception message is {0}. ########", ex.Message);
            }
        }

        /// <summary>
        /// Detaches the four handlers InitLyncClient attached and drops the client reference. Any
        /// exception is only logged, since an exception escaping a finalizer ends the process.
        /// </summary>
        ~LyncCommunicateManager()
        {
            try
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "~LyncCommunicateManager()", "######## ~LyncCommunicateManager() ########");

                if (null != CurrentLyncClient)
                {
                    CurrentLyncClient.StateChanged -= Client_StateChanged;
                    CurrentLyncClient.ClientDisconnected -= Client_ClientDisconnected;

                    CurrentLyncClient.ConversationManager.ConversationAdded -= ConversationManager_ConversationAdded;
                    CurrentLyncClient.ConversationManager.ConversationRemoved -= ConversationManager_ConversationRemoved;

                    CurrentLyncClient = null;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "~LyncCommunicateManager()",
                    "######## ~LyncCommunicateManager exception message is {0}. ########", ex.Message);
            }
        }
        #endregion

        #region Private Function

        /// <summary>
        /// Returns true at once when a signed-in client is attached and the snapshot exists.
        /// Otherwise it fetches the client; only if that client is signed in does it take a fresh
        /// snapshot, classify it and attach the client and conversation-manager handlers. Handlers
        /// are attached only when classification succeeds, yet the method still returns true if it
        /// does not. A missing or signed-out client, or an exception, returns false, which makes
        /// both button methods give up.
        /// </summary>
        private bool InitLyncClient()
        {
            bool result = true;
            Logger.Instance.Log(LogLevel.Info, ClassName, "InitLyncClient()", "######## InitLyncClient starts. ########");

            if (IsLyncAvailable && null != AllConversationLst)
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "InitLyncClient()", "######## IsLyncAvailable is True. ########");
                return result;
            }
            try
            {
                CurrentLyncClient = LyncClient.GetClient(false);
                Logger.Instance.Log(LogLevel.Info, ClassName, "InitLyncClient()", "######## InitLyncClient GetClient finishes. ########");

                // Maybe it is SignedOut state
                if (null != CurrentLyncClient && CurrentLyncClient.State == ClientState.SignedIn)
                {
                    Logger.Instance.Log(LogLevel.Info, ClassName, "InitLyncClient()", "######## CurrentLyncClient is not null and Client state is signedIn. ########");

                    // ToList makes a separate list, so the add and remove handlers can patch the
                    // snapshot without touching the client's own collection.
                    AllConversationLst = CurrentLyncClient.ConversationManager.Conversations.ToList();

                    // Get the initial state of all Conversations
                    if (ClassifyAllConversations(AllConversationLst, ref IncomingorCallingConversation,
                        HoldConversationLst, MsgConversationLst))
                    {
                        // Add the event handlers
                        CurrentLyncClient.StateChanged += Client_StateChanged;
                        CurrentLyncClient.ClientDisconnected += Client_ClientDisconnected;

                        CurrentLyncClient.ConversationManager.ConversationAdded += ConversationManager_ConversationAdded;
                        CurrentLyncClient.ConversationManager.ConversationRemoved += ConversationManager_ConversationRemoved;
                    }
                }
                else
                {
                    // A client that exists but is not signed in counts as unavailable, though its
                    // reference stays in CurrentLyncClient.
                    result = false;
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logger.Instance.Log(LogLevel.Error, ClassName, "InitLyncClient()",
                    "######## InitLyncClient() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the last conversation in the list for which the automation API yields a
        /// conversation window. It returns null when the client is unavailable or no conversation
        /// has a window; if the lookup throws partway, any match found earlier in the loop is still
        /// returned.
        /// </summary>
        private Conversation FindFocusedConversation(List<Conversation> conversations)
        {
            Conversation cnvFocused = null;

            if (!IsLyncAvailable)
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "InitLyncClient()", "######## IsLyncAvailable is False. ########");
                return cnvFocused;
            }
            try
            {
                foreach (var cnv in conversations)
                {
                    if (null != LyncClient.GetAutomation().GetConversationWindow(cnv))
                    {
                        cnvFocused = cnv;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "FindFocusedConversation",
                    "######## FindFocusedConversation exception message is {0}. ########", ex.Message);
            }
            return cnvFocused;
        }

        /// <summary>
        /// Rebuilds the held and message lists and the current call from allCnvs. If the client is
        /// unavailable, it returns false and leaves all three untouched. A conversation in a
        /// connected, connecting or ringing state becomes the current call, and when several match,
        /// the last one wins. A held conversation goes to the held list, after the calls that were
        /// held before it and are still held, and any other state goes to the message list.
        /// </summary>
        private bool ClassifyAllConversations(List<Conversation> allCnvs,
            ref Conversation onlineConversation,
            List<Conversation> onHoldCnvs,
            List<Conversation> msgCnvs)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "ClassifyAllConversations", "######## IsLyncAvailable is False. ########");
                return result;
            }

            // The message list and the current call are reset before the loop, so an exception
            // partway through leaves the lists only partly filled.
            msgCnvs.Clear();
            onlineConversation = null;

            try
            {
                // The held list keeps its order, so its last entry stays the most recently held call.
                onHoldCnvs.RemoveAll(cnv => !allCnvs.Contains(cnv) || ModalityState.OnHold != cnv.Modalities[ModalityTypes.AudioVideo].State);
                foreach (var cnv in allCnvs)
                {
                    // Audio or Video is Connected, being Connected or Notified
                    if (cnv.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected
                        || cnv.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connecting
                        || cnv.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Notified)
                    {
                        // Example: with A Connected listed before B Notified, A is set first and
                        // then replaced by B, so A ends up in neither list nor as the current
                        // call.
                        onlineConversation = cnv;
                    }
                    else if (cnv.Modalities[ModalityTypes.AudioVideo].State == ModalityState.OnHold)
                    {
                        if (!onHoldCnvs.Contains(cnv))
                        {
                            onHoldCnvs.Add(cnv);
                        }
                    }
                    else
                    {
                        // The Contains check keeps a conversation listed once even if allCnvs
                        // holds it twice.
                        if (!msgCnvs.Contains(cnv))
                        {
                            msgCnvs.Add(cnv);
                        }
                    }
                }
                // Reached only when the loop finishes, so true means the three outputs fully
                // describe allCnvs.
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "ClassifyAllConversations",
                    "######## ClassifyAllConversations exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Starts the executable named by the key's default value, hidden and with redirected
        /// standard streams. It returns true when the key or its value is missing and nothing
        /// starts, and false only when reading the key or starting the process throws. Disposing
        /// the Process right after Start releases the object but leaves the started program
        /// running.
        /// </summary>
        private bool LaunchSkypeForBusiness2016()
        {
            bool result = false;
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Skype2016RegPath))
                {
                    if (null != rk)
                    {
                        string SkypeExePath = (String)rk.GetValue("");
                        if (!string.IsNullOrEmpty(SkypeExePath))
                            using (Process process = new Process()
                            {
                                StartInfo =
                                {
                                    FileName = SkypeExePath,
                                    UseShellExecute = false,
                                    RedirectStandardInput = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                    CreateNoWindow = true
                                }
                            })
                            {
                                process.Start();
                            }
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "LaunchSkypeForBusiness2016()",
                    "######## LaunchSkypeForBusiness2016() exception message is {0}. ########", ex.Message);
            }

            return result;
        }
        #endregion

        ////////////////////////////////////////////////////////////////////////////////////////
        #region Event Handlers

        private void Client_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            // Only two states are acted on. SigningOut empties every list and the current call and
            // detaches the conversation-manager handlers, but keeps the client-level ones so a
            // later SignedIn still arrives here. SignedIn adopts the sender as the client,
            // rebuilds the snapshot, reclassifies, and reattaches the conversation-manager
            // handlers if classification succeeded. Every other state is ignored.
            try
            {
                // Transitional state
                if (e.NewState == ClientState.SigningOut)
                {
                    AllConversationLst.Clear();
                    HoldConversationLst.Clear();
                    MsgConversationLst.Clear();
                    IncomingorCallingConversation = null;

                    if (null != CurrentLyncClient)
                    {
                        CurrentLyncClient.ConversationManager.ConversationAdded -= ConversationManager_ConversationAdded;
                        CurrentLyncClient.ConversationManager.ConversationRemoved -= ConversationManager_ConversationRemoved;
                    }
                }
                else if (e.NewState != ClientState.SignedOut && e.NewState == ClientState.SignedIn)
                {
                    // The sender becomes the client, so the tracked state follows whichever client
                    // raised the sign-in.
                    LyncClient client = (LyncClient)sender;
                    if (null != client)
                    {
                        if (CurrentLyncClient != client)
                        {
                            CurrentLyncClient = client;
                        }
                        AllConversationLst = CurrentLyncClient.ConversationManager.Conversations.ToList();

                        if (ClassifyAllConversations(AllConversationLst, ref IncomingorCallingConversation,
                            HoldConversationLst, MsgConversationLst))
                        {
                            CurrentLyncClient.ConversationManager.ConversationAdded += ConversationManager_ConversationAdded;
                            CurrentLyncClient.ConversationManager.ConversationRemoved += ConversationManager_ConversationRemoved;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "Client_StateChanged()",
                    "######## Client_StateChanged() exception message is {0}. ########", ex.Message);
            }
        }

        void Client_ClientDisconnected(object sender, EventArgs e)
        {
            try
            {
                // Empties the lists and the current call, then detaches the client-level handlers
                // and drops both the client and the snapshot.
                AllConversationLst.Clear();
                HoldConversationLst.Clear();
                MsgConversationLst.Clear();
                IncomingorCallingConversation = null;

                if (null != CurrentLyncClient)
                {
                    CurrentLyncClient.StateChanged -= Client_StateChanged;
                    CurrentLyncClient.ClientDisconnected -= Client_ClientDisconnected;
                    CurrentLyncClient = null;
                    // With the snapshot null, the next InitLyncClient skips its early return and
                    // fetches a client again.
                    AllConversationLst = null;
                }

                Logger.Instance.Log(LogLevel.Info, ClassName, "Client_ClientDisconnected",
                                    "######## Client_ClientDisconnected End. ########");
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "Client_ClientDisconnected()",
                    "######## Client_ClientDisconnected() exception message is {0}. ########", ex.Message);
            }
        }

        /// <summary>
        /// Adds the new conversation to the snapshot once. If its audio/video modality is ringing
        /// it becomes the current call. If another call was current, that call is pushed to the
        /// held list and the forced-hold flag is set, and a one-shot handler on the new call waits
        /// for it to disconnect. Any other new conversation goes to the message list.
        /// </summary>
        private void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            try
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "ConversationManager_ConversationAdded", "######## Start ########");

                // Declared as null first so the lambda below can refer to its own delegate and
                // unsubscribe itself.
                EventHandler<ModalityStateChangedEventArgs> handler = null;

                var addedCnv = e.Conversation;
                if (!AllConversationLst.Contains(addedCnv))
                {
                    AllConversationLst.Add(addedCnv);
                }

                if (null != addedCnv.Modalities[ModalityTypes.AudioVideo] && ModalityState.Notified == addedCnv.Modalities[ModalityTypes.AudioVideo].State)
                {
                    ///////////////////////////////////////////////////////////////////////////////////////////
                    // Forced to hold on
                    if (null != IncomingorCallingConversation)
                    {
                        // Example: call A is connected and call B rings. A is added to the held
                        // list here, the flag is set, and B becomes current below. A is only
                        // tracked as held; this method issues no hold request.
                        IsExistForcedHoldOn = true;

                        if (!HoldConversationLst.Contains(IncomingorCallingConversation))
                        {
                            HoldConversationLst.Add(IncomingorCallingConversation);
                        }

                        handler = (s, eArgs) =>
                        {
                            if (eArgs.NewState == ModalityState.Disconnected)
                            {
                                // When the ringing call disconnects, the first held entry whose
                                // audio/video has returned to Connected becomes the current call.
                                foreach (var item in HoldConversationLst)
                                {
                                    if (item.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected)
                                    {
                                        IncomingorCallingConversation = item;
                                        HoldConversationLst.Remove(item);
                                        // The break right after Remove is needed: continuing a
                                        // foreach over a list that was just changed would throw
                                        // InvalidOperationException.
                                        break;
                                    }
                                }

                                ((AVModality)s).ModalityStateChanged -= handler;
                                handler = null;
                                Logger.Instance.Log(LogLevel.Info, ClassName, "ConversationManager_ConversationAdded", "######## ModalityState.Disconnected ########");
                            }
                        };
                        addedCnv.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += handler;
                    }
                    //////////////////////////////////////////////////////////////////////////////////////////
                    IncomingorCallingConversation = addedCnv;
                }
                else
                {
                    // A conversation whose audio/video is not ringing when it is added lands here
                    // until the next ClassifyAllConversations moves it.
                    if (!MsgConversationLst.Contains(addedCnv))
                    {
                        MsgConversationLst.Add(addedCnv);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "ConversationManager_ConversationAdded()",
                    "######## ConversationManager_ConversationAdded() exception message is {0}. ########", ex.Message);
            }
        }

        /// <summary>
        /// Removes the conversation from all three lists; Remove on an absent item does nothing.
        /// The current call is cleared only when it is the removed conversation and no forced hold
        /// is pending. Otherwise a pending flag is just reset, so one removal consumes it. Example:
        /// A was held by force and B is current; when any conversation is removed, the flag clears
        /// and B stays current.
        /// </summary>
        private void ConversationManager_ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            try
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "ConversationManager_ConversationRemoved",
                                      "######## ConversationManager_ConversationRemoved ########");
                var removeConversation = e.Conversation;

                AllConversationLst.Remove(removeConversation);
                MsgConversationLst.Remove(removeConversation);
                HoldConversationLst.Remove(removeConversation);

                // Call Disconnect
                if ((removeConversation == IncomingorCallingConversation) && (!IsExistForcedHoldOn))
                {
                    IncomingorCallingConversation = null;
                }

                if (IsExistForcedHoldOn)
                {
                    IsExistForcedHoldOn = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "ConversationManager_ConversationRemoved()",
                    "######## ConversationManager_ConversationRemoved() exception message is {0}. ########", ex.Message);
            }
        }
        #endregion
        #region Public Function

        /// <summary>
        /// Attaches through InitLyncClient and returns false if that fails. It then reclassifies,
        /// and with no conversations starts the client executable and returns true. Otherwise it
        /// acts on the first of the current call, the last held call, or a lone message
        /// conversation, attaching a one-shot modality handler before the action so the lists
        /// follow the outcome. It returns false only when attaching fails or the chosen call is in
        /// an unexpected state; exceptions and the case where nothing matches return true.
        /// </summary>
        public bool AnswerCallButtonClickFunction()
        {
            AVModality avModality = null;
            EventHandler<ModalityStateChangedEventArgs> handler = null;

            // Lync is not available
            if (!InitLyncClient())
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "AnswerCallButtonClickFunction",
                    "######## IsLyncAvailable is False and InitLyncClient return False. ########");
                return false;
            }
            try
            {
                // The result is ignored; if classification stops early, the lists keep whatever
                // content they had.
                ClassifyAllConversations(AllConversationLst, ref IncomingorCallingConversation, HoldConversationLst, MsgConversationLst);
                // Lock screen and Lync has no call conversation
                if (AllConversationLst.Count == 0)
                {
                    LaunchSkypeForBusiness2016();
                    return true;
                }
                if (0 != AllConversationLst.Count)
                {
                    if (null != IncomingorCallingConversation)
                    {
                        avModality = (AVModality)IncomingorCallingConversation.Modalities[ModalityTypes.AudioVideo];
                        // ClassifyAllConversations sets the current call only in these three
                        // states, so this check passes unless the state changed after it ran or it
                        // did not finish.
                        if (ModalityState.Notified != avModality.State && ModalityState.Connecting != avModality.State
                            && ModalityState.Connected != avModality.State)
                        {
                            return false;
                        }

                        // Execute the operation asynchronously, until then can't continue
                        handler = (s, e) =>
                        {
                            if (e.NewState == ModalityState.OnHold)
                            {
                                // Reads the current-call field as it is when the event fires, not
                                // as it was when the handler was attached.
                                if (!HoldConversationLst.Contains(IncomingorCallingConversation))
                                {
                                    HoldConversationLst.Add(IncomingorCallingConversation);
                                }
                                IncomingorCallingConversation = null;


                                avModality.ModalityStateChanged -= handler;
                                handler = null;
                                Logger.Instance.Log(LogLevel.Info, ClassName, "AnswerCallButtonClickFunction", "######## ModalityState.OnHold ########");
                            }
                            else if (e.NewState == ModalityState.Connected)
                            {
                                avModality.ModalityStateChanged -= handler;
                                handler = null;
                                Logger.Instance.Log(LogLevel.Info, ClassName, "AnswerCallButtonClickFunction", "######## null != IncomingorCallingConversation && ModalityState.Connected ########");
                            }
                        };
                        // Attached before the action is issued, so a state change that follows the
                        // request is not missed.
                        avModality.ModalityStateChanged += handler;
                        HandleAnswerCallConversation(avModality);
                        return true;
                    }
                    // No incoming or calling conversation and held call(s) exist
                    if (0 != HoldConversationLst.Count)
                    {
                        // The last held entry is the most recently held call, which is the one to
                        // retrieve.
                        avModality = (AVModality)HoldConversationLst[HoldConversationLst.Count - 1].Modalities[ModalityTypes.AudioVideo];
                        if (ModalityState.OnHold != avModality.State)
                        {
                            return false;
                        }

                        // When the held call is back to Connected, it becomes current and leaves
                        // the held list; other states leave the handler attached.
                        handler = (s, e) =>
                        {
                            if (e.NewState == ModalityState.Connected)
                            {
                                IncomingorCallingConversation = HoldConversationLst[HoldConversationLst.Count - 1];
                                HoldConversationLst.RemoveAt(HoldConversationLst.Count - 1);

                                avModality.ModalityStateChanged -= handler;
                                handler = null;
                                Logger.Instance.Log(LogLevel.Info, ClassName, "AnswerCallButtonClickFunction", "######## HoldConversationLst.Count >= 1 && ModalityState.Connected ########");
                            }
                        };
                        avModality.ModalityStateChanged += handler;
                        HandleAnswerCallConversation(avModality);
                        return true;
                    }
                    // Reached only when there is no current call and no held call. A single
                    // conversation that sits in the message list gets its audio/video connected,
                    // which HandleAnswerCallConversation does only when that state is
                    // Disconnected. With two or more message conversations nothing happens, and
                    // the method returns true.
                    if (1 == AllConversationLst.Count && 1 == MsgConversationLst.Count)
                    {
                        avModality = (AVModality)MsgConversationLst[0].Modalities[ModalityTypes.AudioVideo];
                        // Connected makes the conversation current and takes it out of the message
                        // list; Disconnected only detaches the handler.
                        handler = (s, e) =>
                        {
                            if (e.NewState == ModalityState.Connected)
                            {
                                IncomingorCallingConversation = MsgConversationLst[0];
                                MsgConversationLst.RemoveAt(0);

                                avModality.ModalityStateChanged -= handler;
                                handler = null;
                                Logger.Instance.Log(LogLevel.Info, ClassName, "AnswerCallButtonClickFunction", "######## AllConversationLst.Count == 1 && MsgConversationLst.Count == 1 && ModalityState.Connected ########");
                            }
                            else if (e.NewState == ModalityState.Disconnected)
                            {
                                avModality.ModalityStateChanged -= handler;
                                handler = null;
                                Logger.Instance.Log(LogLevel.Info, ClassName, "AnswerCallButtonClickFunction", "######## AllConversationLst.Count == 1 && MsgConversationLst.Count == 1 && ModalityState.Disconnected ########");
                            }
                        };
                        avModality.ModalityStateChanged += handler;
                        HandleAnswerCallConversation(avModality);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "AnswerCallButtonClickFunction()",
                    "######## AnswerCallButtonClickFunction() exception message is {0}. ########", ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Uses the same attach, reclassify and launch-when-empty steps as the answer button. A
        /// ringing current call is rejected, and a connecting or connected one is disconnected; a
        /// one-shot handler moves it to the message list once it is Disconnected. With no current
        /// call, the last held call is ended. It returns false only when attaching fails; all other
        /// paths, including exceptions and having nothing to end, return true.
        /// </summary>
        public bool EndCallButtonClickFunction()
        {
            AVModality avModality = null;
            EventHandler<ModalityStateChangedEventArgs> handler = null;

            // Lync is not available
            if (!InitLyncClient())
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "EndCallButtonClickFunction",
                    "######## IsLyncAvailable is False and InitLyncClient return False. ########");
                return false;
            }
            try
            {
                ClassifyAllConversations(AllConversationLst, ref IncomingorCallingConversation, HoldConversationLst, MsgConversationLst);
                // Lock/Sleep screen and Lync has no call conversation
                if (AllConversationLst.Count == 0)
                {
                    LaunchSkypeForBusiness2016();
                    return true;
                }
                if (null != IncomingorCallingConversation)
                {
                    // Ringing is recorded before the action, because rejecting changes the state
                    // that decides whether a held call is restored below.
                    bool IfCurrIsRinging = false;

                    avModality = (AVModality)IncomingorCallingConversation.Modalities[ModalityTypes.AudioVideo];
                    if (ModalityState.Notified == avModality.State)
                    {
                        IfCurrIsRinging = true;
                    }

                    // The ended call is kept here, because the held call may have become current
                    // again by the time the Disconnected event arrives.
                    Conversation endedConversation = IncomingorCallingConversation;
                    // On Disconnected, puts the ended call into the message list and clears the
                    // current call only if it still points at the ended call.
                    handler = (s, e) =>
                    {
                        if (e.NewState == ModalityState.Disconnected)
                        {
                            if (!MsgConversationLst.Contains(endedConversation))
                            {
                                MsgConversationLst.Add(endedConversation);
                            }
                            if (IncomingorCallingConversation == endedConversation)
                            {
                                IncomingorCallingConversation = null;
                            }

                            avModality.ModalityStateChanged -= handler;
                            handler = null;
                            Logger.Instance.Log(LogLevel.Info, ClassName, "EndCallButtonClickFunction", "######## ModalityState.Disconnected ########");
                        }
                    };
                    avModality.ModalityStateChanged += handler;
                    // The lines below may run before the Disconnected event arrives, which is why
                    // the handler compares against the current call before clearing it.
                    HandleEndCallConversation(avModality);


                    // Raise to default incall conversation
                    if (IfCurrIsRinging && HoldConversationLst.Count >= 1 && IsExistForcedHoldOn)
                    {
                        IncomingorCallingConversation = HoldConversationLst[HoldConversationLst.Count - 1];
                        HoldConversationLst.RemoveAt(HoldConversationLst.Count - 1);
                    }
                    return true;
                }
                // No incoming or calling conversation and held call(s) exist
                else if (0 != HoldConversationLst.Count)
                {
                    // Ends the most recently held call without a handler. The held list drops it
                    // at the next classification, whose RemoveAll removes entries that are no
                    // longer present or no longer held.
                    HandleEndCallConversation((AVModality)HoldConversationLst[HoldConversationLst.Count - 1].Modalities[ModalityTypes.AudioVideo]);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "EndCallButtonClickFunction()",
                    "######## EndCallButtonClickFunction() exception message is {0}. ########", ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Maps the modality state to an answer-side action: ringing is accepted, disconnected is
        /// connected, connected is put on hold and held is retrieved, so repeated presses toggle
        /// hold. Other states, such as Connecting, do nothing. True means a branch ran without
        /// throwing, not that the action succeeded; the called methods catch their own errors, and
        /// their results are not checked here.
        /// </summary>
        private bool HandleAnswerCallConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "HandleAnswerCallConversation",
                                      "######## avModality.State is {0}. ########", avModality.State.ToString());
                switch (avModality.State)
                {
                    case ModalityState.Notified:
                        AcceptAudioConversation(avModality);
                        break;
                    case ModalityState.Disconnected:
                        ConnectAudioConversation(avModality);
                        break;
                    case ModalityState.Connected:
                        HoldAudioConversation(avModality);
                        break;
                    case ModalityState.OnHold:
                        RetrieveAudioConversation(avModality);
                        break;
                    default:
                        break;
                }
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "HandleAnswerCallConversation()",
                    "######## HandleAnswerCallConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// End-side mapping: ringing is rejected; connecting, connected, forwarding and held calls
        /// are disconnected; any other state does nothing. The return value means the same as in
        /// HandleAnswerCallConversation.
        /// </summary>
        private bool HandleEndCallConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                Logger.Instance.Log(LogLevel.Info, ClassName, "HandleEndCallConversation",
                                      "######## avModality.State is {0}. ########", avModality.State.ToString());
                switch (avModality.State)
                {
                    case ModalityState.Notified:
                        RejectAudioConversation(avModality);
                        break;
                    case ModalityState.Connecting:
                    case ModalityState.Connected:
                    case ModalityState.Forwarding:
                    case ModalityState.OnHold:
                        DisconnectAudioConversation(avModality);
                        break;
                    default:
                        break;
                }
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "HandleEndCallConversation()",
                    "######## HandleEndCallConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Starts an asynchronous connect and returns true once the request is issued. The outcome
        /// shows up later as a modality state change, and an exception from EndConnect is logged by
        /// AsyncOperationHandler.
        /// </summary>
        public bool ConnectAudioConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                // The handler's Callback passes the IAsyncResult to EndConnect, which completes
                // the Begin/End pair.
                avModality.BeginConnect(new AsyncOperationHandler(avModality.EndConnect).Callback, null);
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "ConnectAudioConversation()",
                    "######## ConnectAudioConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as ConnectAudioConversation, with no disconnect reason. Here a null
        /// modality throws inside the try and returns false, where the other methods check for null
        /// first.
        /// </summary>
        public bool DisconnectAudioConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            try
            {
                avModality.BeginDisconnect(ModalityDisconnectReason.None, new AsyncOperationHandler(avModality.EndDisconnect).Callback, null);
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "DisconnectAudioConversation()",
                    "######## DisconnectAudioConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Accepts a ringing modality with a direct call instead of a Begin/End pair, so an
        /// exception it throws is caught here; true means Accept returned.
        /// </summary>
        public bool AcceptAudioConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                avModality.Accept();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "AcceptAudioConversation()",
                    "######## AcceptAudioConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Declines a ringing modality directly, with no reason given; true means Reject returned
        /// without throwing.
        /// </summary>
        public bool RejectAudioConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                avModality.Reject(ModalityDisconnectReason.None);
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "RejectAudioConversation()",
                    "######## RejectAudioConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Requests hold asynchronously; true means the request was issued, and the resulting
        /// OnHold change reaches the handler attached by AnswerCallButtonClickFunction.
        /// </summary>
        public bool HoldAudioConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                avModality.BeginHold(new AsyncOperationHandler(avModality.EndHold).Callback, null);
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "HoldAudioConversation()",
                    "######## HoldAudioConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Requests retrieval of a held call asynchronously; completion appears as a change to
        /// Connected, which the held-call handler in AnswerCallButtonClickFunction waits for.
        /// </summary>
        public bool RetrieveAudioConversation(AVModality avModality)
        {
            bool result = false;
            if (!IsLyncAvailable)
            {
                return result;
            }
            if (null == avModality)
            {
                return result;
            }
            try
            {
                avModality.BeginRetrieve(new AsyncOperationHandler(avModality.EndRetrieve).Callback, null);
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, ClassName, "RetrieveAudioConversation()",
                    "######## RetrieveAudioConversation() exception message is {0}. ########", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Turns an End method into an AsyncCallback, so each Begin call above completes its own
        /// operation and logs a failure instead of letting it escape.
        /// </summary>
        private class AsyncOperationHandler
        {
            private Action<IAsyncResult> endOperation;

            /// <summary>
            /// Source name written with log entries from this nested class.
            /// </summary>
            private string ClassName = typeof(AsyncOperationHandler).Name;

            public AsyncOperationHandler(Action<IAsyncResult> endOperation)
            {
                this.endOperation = endOperation;
            }

            /// <summary>
            /// Catching here keeps an exception thrown by the End method out of the SDK's
            /// completion callback.
            /// </summary>
            public void Callback(IAsyncResult ar)
            {
                try
                {
                    endOperation(ar);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(LogLevel.Error, ClassName, "AsyncOperationHandler()",
                    "######## AsyncOperationHandler() exception message is {0}. ########", ex.Message);
                }
            }
        }

        #endregion
    }
}
