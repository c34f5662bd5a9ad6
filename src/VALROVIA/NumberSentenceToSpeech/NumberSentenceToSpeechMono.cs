using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    public class NumberSentenceToSpeechMono: MonoBehaviour
    {
        private NumberSentenceToSpeechPlayer player;

        // every needed instantiated class will be held/be subclasses of this class
        public NumberSentenceToSpeechPlayer Player => player;

        /// <summary>
        /// Player is null until this is called, and each call replaces the previous player.
        /// </summary>
        public void Initialize(INumberSentenceToSpeechAudioPlayerBridge audioPlayerBridge)
        {
            player = new NumberSentenceToSpeechPlayer(audioPlayerBridge);
        }
    }
}
