/*
 * Manual test scene: Start loads the addressables catalog, builds a player with the test audio
 * bridge and initializes French (Belgium). UI callbacks then play a single number or the sentence
 * "number1 OPERATION number2 result", aborting the previous sentence first. Others switch the
 * language or toggle the ending option between WIN and BASE.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using VALROVIA.NumberSentenceToSpeech;

namespace VALROVIA.NumberSentenceToSpeech.Test
{
    public class TestScene : MonoBehaviour
    {
        /// <summary>
        /// The names go into the sentence as words, so each needs a recorded clip; an unrecorded
        /// name falls back to the PLUS clip in the decomposer.
        /// </summary>
        private enum Operation { PLUS,  MINUS, MULTIPLIED, DIVIDED };
        
        private Option option = Option.WIN;
        
        private bool cycleThroughAllOperations = false;
        private Operation operation = Operation.PLUS;

        int number1 = 123;
        int number2 = 123;

        NumberSentenceToSpeechPlayer numberSentenceToSpeechPlayer;
        /// <summary>
        /// No sentence has Id 0 because Ids start at 1, so the first abort does nothing.
        /// </summary>
        int lastSequenceId = 0;

        async void Start()
        {
            var loader = new NumberSenteceToSpeechCatalogLoader();
            await loader.LoadNumberSentenceToSpeechAddressablesCatalog();

            var audioPlayerBridge = new TestSceneAudioPlayerBridge();
            numberSentenceToSpeechPlayer = new NumberSentenceToSpeechPlayer(audioPlayerBridge);
            await numberSentenceToSpeechPlayer.InitializeLanguage(new CultureInfo("fr-BE", false));
        }

        public void OnSetNumber(InputField strField)
        {
            // int.Parse throws FormatException on non-numeric field text.
            number1 = int.Parse(strField.text);
            numberSentenceToSpeechPlayer.PlayNumber(number1, option);
        }

        public void OnSetNumber2(InputField strField)
        {
            number2 = int.Parse(strField.text);
            OnButtonAgain();
        }

        public async void OnButtonAgain()
        {
            var numberSentence = new List<string>();

            Debug.Log("Num1= " + number1 + "   Num2= " + number2);
            numberSentence.Add("" + number1);
            numberSentence.Add(operation.ToString());
            numberSentence.Add("" + number2);

            // Without cycling the result is always the sum, matching the fixed PLUS operation.
            var result = number1 + number2;
            
            // additionnal test to check all operations including result
            if (cycleThroughAllOperations)
            {
                if (operation == Operation.MINUS)
                {
                    result = number1 - number2;
                }
                if (operation == Operation.MULTIPLIED)
                {
                    result = number1 * number2;
                }
                if (operation == Operation.DIVIDED)
                {
                    // Integer division, so 7 / 2 speaks 3, and a zero number2 throws
                    // DivideByZeroException.
                    result = number1 / number2;
                }

                // Advances after the result is computed: PLUS, MINUS, MULTIPLIED, DIVIDED, then
                // PLUS again.
                operation = (Operation) (((int)operation+1)%4);
            }
            
            numberSentence.Add("" + result);

            numberSentenceToSpeechPlayer.AbortSentencePlayback(lastSequenceId);
            // Holds the new Id, or -1 while the language is still initializing.
            lastSequenceId = numberSentenceToSpeechPlayer.PlayNumberSentence(numberSentence, option);
        }

        public async void OnToggle(string _languageName)
        {
            await numberSentenceToSpeechPlayer.InitializeLanguage(new CultureInfo(_languageName, false));
        }

        public void OnToggleOption()
        {
            if (option == Option.WIN)
            {
                option = Option.BASE;
            }
            else
            {
                option = Option.WIN;
            }
        }
    }
}
