// Stand-in for the host input system's core assembly: internal helpers, platforms and component namespaces (Rewired.Internal, Rewired.Platforms, Rewired.Components).
using System;

namespace Rewired.Internal
{
    /// <summary>Text shown by the developer tool.</summary>
    public class GUIText
    {
        public string text;
    }

    namespace Localization
    {
        public static class LocalizationManager
        {
            /// <summary>The key with the text appended as a further path part ("key/text").</summary>
            public static string AppendToKeyAsPath(string key, string text)
            {
                return key + "/" + text;
            }
        }
    }
}

namespace Rewired.Platforms
{
    public enum Platform
    {
        Unknown,
        OSX,
        iOS
    }

    public static class AppleControllerIds
    {
        public static readonly Guid unknownControllerGuid = new Guid("0c2f5a91-7d3e-4b68-8e14-53a9d6f0b2c7");
    }
}

namespace Rewired.Components
{
    /// <summary>Present so that `using Rewired.Components;` resolves; the plug-in uses no type of this namespace.</summary>
    internal static class NamespaceMarker
    {
    }
}
