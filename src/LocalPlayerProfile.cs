using System;

namespace Feltarium
{
    /// <summary>
    /// A player kept on this device. The lower-case fields are the names written to profiles.json.
    /// </summary>
    [Serializable]
    public sealed class LocalPlayerProfile
    {
        public string id;
        public string name;
    }
}
