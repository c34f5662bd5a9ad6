/*
 * Shows one student-pass app as a tappable tile and opens it when tapped. Initalize must run
 * first: it keeps the view controller, manager and item that OnClick needs, and it fills the icon,
 * name, creator and badges from the item. OnClick passes the item and the signed-in user's id to
 * the manager's OpenApp extension. That call either closes the view when the item is this app,
 * switches to the installed app, or leads to the app's store page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.StudentPass
{
    public class AppButton : MonoBehaviour
    {
        public Image icon;
        public Text appName;
        public Text creator;
        public GameObject newBadge;
        public GameObject downloadBadge;

        private RalvaniaStudentPassViewController controller;
        private TellaRelManager manager;
        private AppStudentPassItem item;
        private bool useParentGate;

        public void Initalize(RalvaniaStudentPassViewController controller, TellaRelManager manager, AppStudentPassItem appStudentPassItem, bool useParentGate)
        {
            this.controller = controller;
            this.manager = manager;
            item = appStudentPassItem;
            this.useParentGate = useParentGate;

            SetIcon(appStudentPassItem.Icon);
            SetName(appStudentPassItem.Name);
            SetCreator(appStudentPassItem.Creator);
            SetNew(appStudentPassItem.IsNew);
            // The install check uses the item's platform URI, and the download badge shows only
            // when that app is not found.
            SetInstalled(VALROVIA.AppsInstalled.AppInstalledChecker.IsAppInstalled(item.CurrentPlatformUri));
        }

        public void SetIcon(Sprite sprite)
        {
            icon.sprite = sprite;
        }

        public void SetName(string name)
        {
            appName.text = name;
        }

        public void SetCreator(string creator)
        {
            this.creator.text = creator;
        }

        public void SetNew(bool isNew)
        {
            newBadge.SetActive(isNew);
        }

        public void SetInstalled(bool isInstalled)
        {
            downloadBadge.SetActive(!isInstalled);
        }

        public void OnClick()
        {
            // Overwrites the path on the shared item, so the launched app gets a "studentpasses"
            // link.
            item.Path = "studentpasses";
            Debug.Log("Open " + item.CurrentPlatformUri + "/" + item.Path);
            try
            {
                // The current session's user id is added as an extra query parameter on the launch
                // URL.
                Dictionary<string, string> additionalQueryParams = new Dictionary<string, string> { { TellaRel.DeepLink.DeepLinkParameters.UserId, manager.Session.Data.userId } };
                // CloseView is the action used when the item turns out to be this app itself.
                manager.OpenApp(item, controller.CloseView, useParentGate, additionalQueryParams);
            }
            catch (Exception e)
            {
                Debug.LogError(string.Format("Failed to open app with exception: {0} {1}", e.GetType(), e.Message));
                Debug.LogException(e);
            }
        }
    }
}
