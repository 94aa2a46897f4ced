// Stand-in for the game (RoR2.ContentManagement): only what the plug-in and the start reach.
namespace RoR2.ContentManagement
{
    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
    }

    public partial class ContentPack
    {
    }

    public partial interface IContentPackProvider
    {
    }

    public partial class LoadStaticContentAsyncArgs
    {
    }

    public partial class GetContentPackAsyncArgs
    {
    }

    public partial class FinalizeAsyncArgs
    {
    }
}
