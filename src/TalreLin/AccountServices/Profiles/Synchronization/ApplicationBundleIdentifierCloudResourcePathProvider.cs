/*
 * Builds a profile's cloud resource path by putting the build's bundle identifier preference, then
 * a slash, in front of the resource name; the profile argument is not used.
 */
using Ralvania.Profiles;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public class ApplicationBundleIdentifierCloudResourcePathProvider : IProfileCloudResourcePathProvider {
    public string GetRemoteResourcePath(IProfile profile, string resource)
        => $"{BuildEnv.instance.GetPref("BUILD_BUNDLE_ID")}/{resource}";
}
}
