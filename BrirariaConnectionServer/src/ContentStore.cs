/*
 * Opens an account store on a save folder and configures it with every catalog from the content
 * files under root (research/full-game and local-service/content), so the local service, the
 * online server and the tests all configure it the same way.
 */
using System.IO;

namespace MideNix
{
    public static class ContentStore
    {
        public static AccountStore Open(string root, string saveDirectory, string bridgeDirectory = null)
        {
            string game = Path.Combine(root, "research", "full-game"), content = Path.Combine(root, "local-service", "content");
            var store = new AccountStore(saveDirectory, bridgeDirectory);
            store.ConfigureItems(new ItemCatalog(Path.Combine(game, "original-items.json"),
                Path.Combine(content, "economy-rules.json"), Path.Combine(content, "collector-items.json")));
            store.ConfigureQuests(new QuestCatalog(Path.Combine(game, "original-quests.json"), Path.Combine(game, "original-npcs.json")));
            store.ConfigureTraining(new TrainingCatalog(Path.Combine(game, "original-trainings.json")));
            store.ConfigureHealth(HealthRules.Load(Path.Combine(content, "health-rules.json")));
            store.ConfigureProgression(ProgressionRules.Load(Path.Combine(content, "progression-rules.json")));
            store.ConfigureRecordTitles(new RecordTitleCatalog(Path.Combine(game, "original-record-titles.json")));
            store.ConfigureAchievements(new AchievementCatalog(Path.Combine(game, "original-achievements.txt")));
            store.ConfigureCharacters(CharacterRules.Load(Path.Combine(content, "character-rules.json")));
            store.ConfigureNationality(NationalityRules.Load(Path.Combine(content, "nationality-rules.json"), Path.Combine(game, "original-nationalities.json")));
            store.ConfigurePortal(PortalRules.Load(Path.Combine(content, "portal-rules.json")));
            store.ConfigureTimeTrial(TimeTrialRules.Load(Path.Combine(content, "time-trial-rules.json")));
            return store;
        }
    }
}
