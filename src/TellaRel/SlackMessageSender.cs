/*
 * Sends a multipart POST to a fixed relay URL. Each parameter becomes a text field, and a binary
 * file part is added when one is provided. The call returns an observable of the response text,
 * which is logged as it passes through.
 */
using System;
using System.Collections.Generic;
using TalreLin;
using UnityEngine.Networking;
using UniRx;
using UnityEngine;
using System.Text;

namespace TellaRel
{
    public class SlackMessageSender
    {
        TellaRelManager manager;

        public SlackMessageSender(TellaRelManager manager)
        {
            this.manager = manager;
        }

        public IObservable<string> SendMessage(Dictionary<string, string> parameters, string channelId, string fileName = null, byte[] bytes = null)
        {
            var url = "https://review-relay.example/review";
            var unityWebRequest = new UnityWebRequest(url, "POST");

            var formSection = new List<IMultipartFormSection>();
            foreach(var parameter in parameters)
            {
                formSection.Add(new MultipartFormDataSection(parameter.Key, parameter.Value));
            }

            // The file part is added only when the name is not blank and bytes is not null;
            // otherwise the file is silently left out.
            if(!string.IsNullOrWhiteSpace(fileName) && bytes != null)
            {
                 formSection.Add(new MultipartFormFileSection("File", bytes, fileName, "application/octet-stream"));
            }

            // The same boundary goes into the Content-Type header and the form serialization. If
            // they differed, the server could not split the parts.
            var boundary = UnityWebRequest.GenerateBoundary();
            var contentType = "multipart/form-data; boundary=\"" + Encoding.UTF8.GetString(boundary) + "\"";
            unityWebRequest.SetRequestHeader("Content-Type", contentType);

            var formData = UnityWebRequest.SerializeFormSections(formSection, boundary);
            unityWebRequest.uploadHandler = new UploadHandlerRaw(formData);
            unityWebRequest.downloadHandler = new DownloadHandlerBuffer();

            return ObservableWebRequest.Post(unityWebRequest, null, null, 10).Select(response => 
            {
                Debug.Log("SlackMessageSender response:" + response);
                return response;
            });
        }
    }
}
