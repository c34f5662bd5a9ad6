/*
 * Serializable avatar record. ToString puts each field on its own line for logging.
 */
using System;

namespace TellaRel
{
    [Serializable]
    public class UserAvatar
    {
        public string type;
        public string id;
        public string bitmojiAvatarId;
        public string url;
        public string contentType;
        public int width;
        public int height;

        public override string ToString()
        {
            return $"UserAvatar  type:{type} \n id:{id} \n bitmojiAvatarId:{bitmojiAvatarId} \n url:{url} \n contentType:{contentType} \n width:{width} \n height:{height}";
        }
    }
}
