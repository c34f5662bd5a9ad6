/*
 * Loads the Addressables content catalog from the streaming assets folder, and throws an
 * InitializeLanguageException carrying the operation's error message when the load fails.
 */
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace VALROVIA.NumberSentenceToSpeech
{
    /// <summary>
    /// Loads the Addressables catalog that holds the number clips and their folder indexes.
    /// </summary>
    public class NumberSenteceToSpeechCatalogLoader
    {
        public const string CatalogPath = "NumberSentenceToSpeech/catalog.json";

        public async UniTask LoadNumberSentenceToSpeechAddressablesCatalog()
        {
            // CatalogPath is resolved under Application.streamingAssetsPath, so the catalog file
            // must be shipped inside streaming assets.
            var handle = Addressables.LoadContentCatalogAsync(Path.Combine(Application.streamingAssetsPath, CatalogPath));
            if (!await handle)
            {
                throw new InitializeLanguageException("failed to load the number sentence catalog: " + handle.OperationException?.Message);
            }
        }
    }
}
