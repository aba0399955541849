using System;
using LyncCommunicateLib;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;

namespace LyncCommunicateExample
{
    /// <summary>
    /// The caller's part: a headset driver with an answer and an end button. The stand-in client
    /// is started and signed in, a call rings, and the buttons are pressed one after another.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            LyncClient client = LyncClient.Start();
            client.SignIn();

            var manager = new LyncCommunicateManager();
            Conversation call = client.ConversationManager.AddConversation(ModalityState.Notified);
            Modality audio = call.Modalities[ModalityTypes.AudioVideo];
            Console.WriteLine("Ringing: {0}", audio.State);

            manager.AnswerCallButtonClickFunction();
            Console.WriteLine("Answer: {0}", audio.State);
            manager.AnswerCallButtonClickFunction();
            Console.WriteLine("Answer: {0}", audio.State);
            manager.AnswerCallButtonClickFunction();
            Console.WriteLine("Answer: {0}", audio.State);
            manager.EndCallButtonClickFunction();
            Console.WriteLine("End: {0}", audio.State);
        }
    }
}
