/*
 * Supplies the mod's content pack to the game's content loader. The static load step fills a
 * private pack through BondrewdSurvivor.Build, and the generate step copies that pack into the
 * loader's output, so it relies on the static load running first. Each step reports full progress
 * and finishes in a single pass.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace BondrewdMod
{
    public class BondrewdContent : IContentPackProvider
    {
        public string identifier => "com.examplemodder.bondrewd";

        private readonly ContentPack _contentPack = new ContentPack();

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            BondrewdSurvivor.Build(_contentPack);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(_contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
