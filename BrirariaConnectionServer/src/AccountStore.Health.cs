/*
 * Tracks each character's health against rules set once by ConfigureHealth. Health drops by a
 * fixed amount for each sport, training or mission, and after a rest delay it regains points per
 * second up to the maximum. The values live on the avatar record: current and maximum health, a
 * state name with its malus, and two UTC round-trip timestamps, one for when health was last
 * brought up to date and one for when recovery may start. AdvanceAvatarHealth is the one place
 * that applies elapsed time, and EnsureHealth validates the saved values and re-derives state and
 * malus after each change. The public entry points wrap refreshes so that a failure restores the
 * whole database.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Validates the rules, then stores a copy made by a JSON round trip, so later changes to
        /// the caller's object do not reach the stored rules.
        /// </summary>
        public void ConfigureHealth(HealthRules rules)
        {
            HealthRules.Validate(rules);
            lock (gate) healthRules = json.Deserialize<HealthRules>(json.Serialize(rules));
        }

        /// <summary>
        /// Every operation that reads the rules through this property fails with ArgumentException
        /// until ConfigureHealth has run.
        /// </summary>
        private HealthRules HealthConfiguration
        {
            get
            {
                lock (gate)
                {
                    if (healthRules == null) throw new ArgumentException("Health services are not configured.");
                    return healthRules;
                }
            }
        }

        /// <summary>
        /// Gives a new character full starting values; when no rules are configured, the avatar is
        /// left untouched.
        /// </summary>
        internal void InitializeAvatarHealth(AvatarRecord avatar)
        {
            if (avatar == null) throw new ArgumentNullException("avatar");
            lock (gate)
            {
                if (healthRules == null) return;
                avatar.MaxHealth = healthRules.MaximumHealth;
                avatar.CurrentHealth = healthRules.StartingHealth;
                avatar.HealthMalus = 0;
                avatar.HealthState = StateFor(avatar.CurrentHealth, avatar.MaxHealth);
                avatar.HealthUpdatedUtc = DateTime.UtcNow.ToString("o");
            }
        }

        /// <summary>
        /// A maximum below 1 is treated as unset and filled from the rules. Any other maximum that
        /// differs from the rules, or a health or malus outside its range, throws instead of being
        /// repaired. The malus is then taken from the configuration whose name matches the derived
        /// state; the last match wins, and the malus stays as it was if nothing matches.
        /// </summary>
        private void EnsureHealth(AccountRecord account)
        {
            HealthRules rules = HealthConfiguration;
            if (account.Avatar == null) throw new ArgumentException("Create your character first.");
            if (account.Avatar.MaxHealth < 1) account.Avatar.MaxHealth = rules.MaximumHealth;
            if (account.Avatar.MaxHealth != rules.MaximumHealth || account.Avatar.CurrentHealth < 0 || account.Avatar.CurrentHealth > account.Avatar.MaxHealth || account.Avatar.HealthMalus < 0 || account.Avatar.HealthMalus > 100000) throw new InvalidOperationException("Saved avatar health is invalid.");
            account.Avatar.HealthState = StateFor(account.Avatar.CurrentHealth, account.Avatar.MaxHealth);
            foreach (var configuration in rules.StateConfigurations)
            {
                if (configuration.Name == account.Avatar.HealthState) account.Avatar.HealthMalus = configuration.Malus;
            }
        }

        /// <summary>
        /// Returns true when it changed the avatar and the change should be saved, and false when
        /// there was nothing to apply.
        /// </summary>
        internal bool AdvanceAvatarHealth(AccountRecord account, DateTime now)
        {
            EnsureHealth(account);
            if (now.Kind != DateTimeKind.Utc) throw new ArgumentException("Health time must be UTC.");
            AvatarRecord avatar = account.Avatar;
            if (avatar.HealthUpdatedUtc == null)
            {
                avatar.HealthUpdatedUtc = now.ToString("o");
                return true;
            }
            DateTime previous;
            if (!DateTime.TryParseExact(avatar.HealthUpdatedUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out previous) || previous.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Saved health recovery time is invalid.");
            // A clock that has not moved past the saved time changes nothing.
            if (now <= previous) return false;
            DateTime recoveryAfter = RecoveryAfter(avatar);
            // While the rest delay runs, the timestamp moves to now without any gain, so time
            // spent resting is never credited later.
            if (now <= recoveryAfter)
            {
                avatar.HealthUpdatedUtc = now.ToString("o");
                return true;
            }
            // Only time after the rest delay ends counts toward recovery.
            if (previous < recoveryAfter) previous = recoveryAfter;
            long elapsedSeconds = (now.Ticks - previous.Ticks) / TimeSpan.TicksPerSecond;
            if (elapsedSeconds < 1) return false;
            int boundedSeconds = (int)Math.Min(elapsedSeconds, HealthConfiguration.MaximumRegenerationSeconds);
            avatar.CurrentHealth = (int)Math.Min(avatar.MaxHealth, avatar.CurrentHealth + (long)boundedSeconds * HealthConfiguration.RegenerationPointsPerSecond);
            // Unless the cap was hit or health is full, the timestamp advances only by the whole
            // seconds credited, carrying the fraction over. For example, from 10:00:00.0 to
            // 10:00:03.7 at 2 points a second, 6 points are added and the saved time becomes
            // 10:00:03.0.
            avatar.HealthUpdatedUtc = (elapsedSeconds > HealthConfiguration.MaximumRegenerationSeconds || avatar.CurrentHealth == avatar.MaxHealth ? now : previous.AddSeconds(elapsedSeconds)).ToString("o");
            EnsureHealth(account);
            return true;
        }

        private static DateTime RecoveryAfter(AvatarRecord avatar)
        {
            // With no saved delay, recovery may start at any time.
            if (avatar.HealthRecoveryAfterUtc == null) return DateTime.MinValue;
            DateTime value;
            if (!DateTime.TryParseExact(avatar.HealthRecoveryAfterUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) || value.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Saved health recovery delay is invalid.");
            return value;
        }

        private int HealthRecoveryRate(AvatarRecord avatar)
        {
            // Reports 0 while the rest delay is running or when health is unconfigured.
            return healthRules != null && DateTime.UtcNow >= RecoveryAfter(avatar) ? healthRules.RegenerationPointsPerSecond : 0;
        }

        private void RefreshPersistedHealth(AccountRecord account)
        {
            // The database is snapshotted as JSON first, and any failure in advancing, refreshing
            // quests or saving restores the snapshot and rethrows. Quests are refreshed and data
            // saved only when health actually changed.
            string backup = json.Serialize(database);
            try
            {
                if (AdvanceAvatarHealth(account, DateTime.UtcNow))
                {
                    RefreshQuestObjectives(account, null, null, null, null, null, null, null);
                    Save();
                }
            }
            catch
            {
                database = json.Deserialize<AccountDatabase>(backup);
                throw;
            }
        }

        /// <summary>
        /// Brings recovery up to now before subtracting, so earlier rest is credited first. Health
        /// stops at 0. A new activity only ever pushes the rest delay later, never shortens it. The
        /// update time moves to now unless it already lies after now.
        /// </summary>
        internal void DepleteActivityHealth(AccountRecord account, string kind, DateTime now)
        {
            if (healthRules == null) return;
            int depletion = kind == "sport" ? healthRules.SportDepletion : kind == "training" ? healthRules.TrainingDepletion : kind == "mission" ? healthRules.MissionDepletion : -1;
            if (depletion < 0) throw new ArgumentException("Unknown health activity.");
            AdvanceAvatarHealth(account, now);
            account.Avatar.CurrentHealth = Math.Max(0, account.Avatar.CurrentHealth - depletion);
            DateTime recoveryAfter = now.AddSeconds(healthRules.RestBeforeRecoverySeconds);
            if (recoveryAfter > RecoveryAfter(account.Avatar)) account.Avatar.HealthRecoveryAfterUtc = recoveryAfter.ToString("o");
            if (account.Avatar.HealthUpdatedUtc == null || DateTime.Parse(account.Avatar.HealthUpdatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) <= now) account.Avatar.HealthUpdatedUtc = now.ToString("o");
            EnsureHealth(account);
            RefreshQuestObjectives(account, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Chooses the state with the smallest upper step at or above the current health, and falls
        /// back to the state with the highest step when health exceeds them all. With steps of 30,
        /// 70 and 100, health 50 gives the 70 state and health 120 gives the 100 state.
        /// </summary>
        private string StateFor(int current, int maximum)
        {
            string selected = null;
            string highest = null;
            int lowestStep = int.MaxValue;
            int highestStep = int.MinValue;
            foreach (var configuration in HealthConfiguration.StateConfigurations)
            {
                if (configuration.UpperStep > highestStep) { highestStep = configuration.UpperStep; highest = configuration.Name; }
                if (current <= configuration.UpperStep && configuration.UpperStep < lowestStep) { lowestStep = configuration.UpperStep; selected = configuration.Name; }
            }
            return selected ?? highest;
        }

        private object HealthView(AccountRecord account)
        {
            EnsureHealth(account);
            return new { currentHealth = account.Avatar.CurrentHealth, maxHealth = account.Avatar.MaxHealth, healthState = account.Avatar.HealthState, healthMalus = account.Avatar.HealthMalus, regeneration = HealthRecoveryRate(account.Avatar), provenance = HealthConfiguration.Provenance };
        }

        /// <summary>
        /// Refreshes and saves health, then returns current health, maximum, state and rate in this
        /// fixed order.
        /// </summary>
        internal object[] NativeHealthTuple(AccountRecord account)
        {
            RefreshPersistedHealth(account);
            return new object[] { account.Avatar.CurrentHealth, account.Avatar.MaxHealth, account.Avatar.HealthState, HealthRecoveryRate(account.Avatar) };
        }

        public object GetHealth(string ticket)
        {
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                RefreshPersistedHealth(account);
                // The view is converted through JSON into plain dictionaries before it is
                // returned.
                return json.DeserializeObject(json.Serialize(HealthView(account)));
            }
        }

        public object UseHealthItem(string ticket, long goodId, string operationId)
        {
            // The item is used inside InventoryTransaction, which receives the operation id and a
            // key built from the good id. Items outside the HealthItem category are refused before
            // ConsumeHealthItem runs.
            return InventoryTransaction(ticket, operationId, "health-use:" + goodId.ToString(CultureInfo.InvariantCulture), account =>
            {
                OwnedGood good = RequireGood(account, goodId);
                OriginalItem item = Items.Get(good.ItemId);
                if (item.data.category != "HealthItem") throw new ArgumentException("That item is not consumable health food.");
                return ConsumeHealthItem(account, good, item, operationId);
            });
        }
    }
}
