using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LyncCommunicateLib;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Win32;
using Xunit;

// The stand-in client is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyncCommunicateLib.Tests
{
    /// <summary>
    /// Each test starts a signed-in client and creates the manager, as the library's caller does.
    /// </summary>
    public class LyncCommunicateManagerTests
    {
        /// <summary>
        /// Under HKLM, the default value of this App Paths key holds the path of the program to
        /// launch; the start test points it at a script and deletes the key afterwards.
        /// </summary>
        private const string LyncAppPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Lync.exe";

        // A registry folder of the tests' own, set before the registry is first read.
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Not readonly: the restart test exits this client and assigns the new one that Start
        /// returns, so Add and later assertions act on it.
        /// </summary>
        private LyncClient client;
        private readonly LyncCommunicateManager manager;

        static LyncCommunicateManagerTests()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        /// <summary>
        /// Because Start replaces the running client, a test never sees conversations left by an
        /// earlier one.
        /// </summary>
        public LyncCommunicateManagerTests()
        {
            client = LyncClient.Start();
            client.SignIn();
            manager = new LyncCommunicateManager();
        }

        private Conversation Add(ModalityState audio)
        {
            return client.ConversationManager.AddConversation(audio);
        }

        private static AVModality Audio(Conversation conversation)
        {
            return (AVModality)conversation.Modalities[ModalityTypes.AudioVideo];
        }

        [Fact]
        public void AnswerButtonAnswersHoldsAndResumesACall()
        {
            var call = Add(ModalityState.Notified);

            // Three presses on one call: Notified is accepted to Connected, a press while
            // Connected holds it, and a press while OnHold retrieves it, each press returning
            // true.
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(call).State);
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.OnHold, Audio(call).State);
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(call).State);
        }

        [Fact]
        public void AnswerButtonStartsAudioOnlyInALoneMessageConversation()
        {
            var lone = Add(ModalityState.Disconnected);
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(lone).State);

            Assert.True(manager.EndCallButtonClickFunction());
            // After the end press disconnects the first audio, two conversations exist, both with
            // Disconnected audio; the press still returns true but starts audio in neither, unlike
            // the single-conversation case above.
            var second = Add(ModalityState.Disconnected);
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Disconnected, Audio(lone).State);
            Assert.Equal(ModalityState.Disconnected, Audio(second).State);
        }

        [Fact]
        public void EndButtonRejectsHangsUpAndEndsTheHeldCall()
        {
            var ringing = Add(ModalityState.Notified);
            Assert.True(manager.EndCallButtonClickFunction());
            Assert.Equal(ModalityState.Disconnected, Audio(ringing).State);

            var connected = Add(ModalityState.Connected);
            Assert.True(manager.EndCallButtonClickFunction());
            Assert.Equal(ModalityState.Disconnected, Audio(connected).State);

            var held = Add(ModalityState.Connected);
            // This conversation was added already Connected, so the answer press puts it on hold
            // instead of connecting it, leaving a held call for the end press.
            manager.AnswerCallButtonClickFunction();
            Assert.Equal(ModalityState.OnHold, Audio(held).State);
            Assert.True(manager.EndCallButtonClickFunction());
            Assert.Equal(ModalityState.Disconnected, Audio(held).State);
        }

        [Fact]
        public void ACallThatRingsDuringAnotherIsAnsweredWhileTheFirstIsHeld()
        {
            var first = Add(ModalityState.Connected);
            var second = Add(ModalityState.Notified);

            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(second).State);
            Assert.Equal(ModalityState.OnHold, Audio(first).State);
            Assert.True(manager.EndCallButtonClickFunction());
            Assert.Equal(ModalityState.Disconnected, Audio(second).State);
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(first).State);

            // A conversation that the client removes is no longer acted on.
            client.ConversationManager.RemoveConversation(first);
            // The press still returns true, yet first, now outside the client's list, keeps its
            // Connected audio.
            Assert.True(manager.EndCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(first).State);
        }

        [Fact]
        public void ButtonsFollowTheClientThroughSignOutAndRestart()
        {
            var call = Add(ModalityState.Connected);
            client.SignOut();
            // While signed out, both buttons return false and leave the call alone; after sign-in,
            // the end press works again.
            Assert.False(manager.AnswerCallButtonClickFunction());
            Assert.False(manager.EndCallButtonClickFunction());
            client.SignIn();
            Assert.True(manager.EndCallButtonClickFunction());
            Assert.Equal(ModalityState.Disconnected, Audio(call).State);

            client.Exit();
            // After Exit, and again after a new Start before sign-in, the press returns false;
            // once the new client signs in, it answers a call on that client.
            Assert.False(manager.AnswerCallButtonClickFunction());
            client = LyncClient.Start();
            Assert.False(manager.AnswerCallButtonClickFunction());
            client.SignIn();
            var next = Add(ModalityState.Notified);
            Assert.True(manager.AnswerCallButtonClickFunction());
            Assert.Equal(ModalityState.Connected, Audio(next).State);
        }

        [Fact]
        public void DirectAudioCallsActOnlyWhileSignedIn()
        {
            var call = Add(ModalityState.Connected);
            manager.HoldAudioConversation(Audio(call));
            Assert.Equal(ModalityState.OnHold, Audio(call).State);

            client.SignOut();
            manager.RetrieveAudioConversation(Audio(call));
            Assert.Equal(ModalityState.OnHold, Audio(call).State);
        }

        [Fact]
        public void APressWithNoConversationStartsTheRegisteredClient()
        {
            string script = Path.Combine(Folder, "lync.sh");
            string mark = Path.Combine(Folder, "started");
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + mark + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LyncAppPath))
            {
                key.SetValue("", script);
            }

            try
            {
                Assert.True(manager.AnswerCallButtonClickFunction());
                // Polls every 100 ms for at most 10000 ms, about 100 checks, for the mark file
                // that only the script creates, since the start may finish after the press
                // returns.
                for (int waited = 0; !File.Exists(mark) && waited < 10000; waited += 100)
                {
                    Thread.Sleep(100);
                }
                Assert.True(File.Exists(mark));
            }
            finally
            {
                // Runs even when an assertion fails, removing the App Paths key and the whole
                // temporary folder with its registry files.
                Registry.LocalMachine.DeleteSubKeyTree(LyncAppPath);
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void APressWritesItsStepsToTheLog()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LyncCommunicateLib.log");
            // File.Delete does nothing when the file is absent; clearing it means only lines
            // written from here on are read back.
            File.Delete(log);
            Add(ModalityState.Notified);

            manager.AnswerCallButtonClickFunction();

            string written = File.ReadAllText(log);
            // Matches Logger's layout after the timestamp: level Info, class
            // LyncCommunicateManager, method InitLyncClient(), a colon, then the message.
            Assert.Contains("Info LyncCommunicateManager InitLyncClient(): ######## InitLyncClient starts. ########", written);
            Assert.Contains("HandleAnswerCallConversation: ######## avModality.State is Notified. ########", written);
        }
    }
}
