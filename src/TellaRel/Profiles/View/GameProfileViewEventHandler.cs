/*
 * Delegate for events that pass one profile's ProfileViewData.
 */
using UnityEngine;

namespace TellaRel.Profiles.View
{
    public delegate void GameProfileViewEventHandler(ProfileViewData profile);
}
