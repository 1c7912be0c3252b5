/*
 * Draws the mod's settings page inside a scroll view and writes every edit straight into the
 * shared settings object loaded by the constructor. Reward multipliers are edited through
 * per-category text buffers. Typed text is kept between frames, flagged as being edited, and
 * parsed and committed only when the field loses focus, the user clicks elsewhere, or settings are
 * written. A commit clamps and rounds the value and rewrites the buffer in canonical form. The
 * reset button restores the defaults and rebuilds the buffers to match.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace BlackMarketCrates
{
    public class BlackMarketCratesMod : Mod
    {
        /// <summary>
        /// Static, so code outside this class can read the settings; it is set once, in the
        /// constructor.
        /// </summary>
        public static BlackMarketCratesSettings Settings;

        private Vector2 settingsScrollPosition;
        /// <summary>
        /// Keyed by reward id; holds the text the user is typing so partial input such as "1."
        /// survives between frames.
        /// </summary>
        private readonly Dictionary<string, string> multiplierBuffers = new Dictionary<string, string>();
        /// <summary>
        /// Ids whose text changed but has not yet been parsed into the setting.
        /// </summary>
        private readonly HashSet<string> editingMultiplierIds = new HashSet<string>();

        public BlackMarketCratesMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<BlackMarketCratesSettings>();
        }

        public override string SettingsCategory()
        {
            return "BMC_SettingsCategory".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Takes 16 off the width to leave room for the scrollbar; the height is an estimate
            // from SettingsViewHeight.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 16f, SettingsViewHeight());
            Widgets.BeginScrollView(inRect, ref settingsScrollPosition, viewRect);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);
            if (listing.ButtonText("BMC_SettingsResetDefaults".Translate()))
            {
                Settings.ResetToDefaults();
                // The buffers must be rebuilt, or the text fields would keep showing and later
                // commit the values from before the reset.
                ResetMultiplierBuffers();
            }
            listing.GapLine();

            listing.Label($"{"BMC_SettingsPriceMultiplier".Translate()}: {Settings.priceMultiplier:0.00}x");
            // The range 0.25 to 5 matches the clamp applied when settings load.
            Settings.priceMultiplier = listing.Slider(Settings.priceMultiplier, 0.25f, 5f);

            listing.Label($"{"BMC_SettingsDangerChance".Translate()}: {Settings.dangerChanceMultiplier:0.00}x");
            Settings.dangerChanceMultiplier = listing.Slider(Settings.dangerChanceMultiplier, 0f, 5f);

            listing.CheckboxLabeled(
                "BMC_SettingsEnablePirateTraceRaids".Translate(),
                ref Settings.enablePirateTraceRaids,
                "BMC_SettingsEnablePirateTraceRaidsTip".Translate());

            listing.CheckboxLabeled(
                "BMC_SettingsEnableStolenGoodsRetaliation".Translate(),
                ref Settings.enableStolenGoodsRetaliation,
                "BMC_SettingsEnableStolenGoodsRetaliationTip".Translate());

            listing.CheckboxLabeled(
                "BMC_SettingsAllowModItems".Translate(),
                ref Settings.allowModItems,
                "BMC_SettingsAllowModItemsTip".Translate());

            DrawDropModeSettings(listing);
            listing.GapLine();
            DrawRecruitRaceSettings(listing);
            listing.GapLine();

            listing.CheckboxLabeled(
                "BMC_SettingsShowDevOptions".Translate(),
                ref Settings.showDevOptions,
                "BMC_SettingsShowDevOptionsTip".Translate());

            if (Settings.showDevOptions)
            {
                listing.GapLine();
                listing.Label("BMC_SettingsDevOptions".Translate());

                listing.CheckboxLabeled(
                    "BMC_SettingsFreeDevMode".Translate(),
                    ref Settings.freeDevMode,
                    "BMC_SettingsFreeDevModeTip".Translate());

                listing.GapLine();
                DrawRewardWeightSettings(listing);
            }

            listing.End();
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Estimates content height: a 450 base, 30 per race row, and with dev options 80 plus 72
        /// per reward row, never below 1150. Three races with dev off give 540, so 1150 is used;
        /// add 15 reward rows with dev on and it becomes 450+90+80+1080 = 1700.
        /// </summary>
        private float SettingsViewHeight()
        {
            float height = 450f;
            height += RecruitRaceUtility.AllSelectableRaces().Count * 30f;
            if (Settings.showDevOptions)
            {
                height += 80f + Settings.RewardWeights.Count * 72f;
            }
            return Mathf.Max(1150f, height);
        }

        private void DrawDropModeSettings(Listing_Standard listing)
        {
            listing.Gap(6f);
            listing.Label("BMC_SettingsDropMode".Translate());
            DrawDropModeCheckbox(listing, BlackMarketDropMode.RandomMap, "BMC_DropModeRandomMap".Translate(), "BMC_DropModeRandomMapTip".Translate());
            DrawDropModeCheckbox(listing, BlackMarketDropMode.MapEdge, "BMC_DropModeMapEdge".Translate(), "BMC_DropModeMapEdgeTip".Translate());
            DrawDropModeCheckbox(listing, BlackMarketDropMode.TradeBeacon, "BMC_DropModeTradeBeacon".Translate(), "BMC_DropModeTradeBeaconTip".Translate());
        }

        /// <summary>
        /// These checkboxes act like radio buttons. Only a checked result assigns the mode, so
        /// unticking the current mode does nothing and it stays selected.
        /// </summary>
        private void DrawDropModeCheckbox(Listing_Standard listing, BlackMarketDropMode mode, string label, string tooltip)
        {
            bool selected = Settings.dropMode == mode;
            listing.CheckboxLabeled(label, ref selected, tooltip);
            if (selected)
            {
                Settings.dropMode = mode;
            }
        }

        private void DrawRewardWeightSettings(Listing_Standard listing)
        {
            listing.Label("BMC_SettingsRewardWeights".Translate());
            listing.Label("BMC_SettingsRewardWeightsTip".Translate());

            foreach (RewardWeightSetting weight in Settings.RewardWeights)
            {
                listing.Gap(4f);
                listing.Label(weight.Label);

                // With no buffer yet, the field shows the stored multiplier with up to two
                // decimals.
                if (!multiplierBuffers.TryGetValue(weight.id, out string multiplierBuffer))
                {
                    multiplierBuffer = weight.valueMultiplier.ToString("0.##");
                }

                Rect rowRect = listing.GetRect(30f);
                Rect multiplierLabelRect = new Rect(rowRect.x, rowRect.y, 110f, rowRect.height);
                Rect multiplierFieldRect = new Rect(multiplierLabelRect.xMax + 6f, rowRect.y + 2f, 70f, rowRect.height - 4f);
                Rect weightLabelRect = new Rect(multiplierFieldRect.xMax + 18f, rowRect.y, 80f, rowRect.height);
                // The slider takes whatever width is left in the row after the weight label.
                Rect sliderRect = new Rect(weightLabelRect.xMax + 6f, rowRect.y, rowRect.width - weightLabelRect.xMax + rowRect.x - 6f, rowRect.height);

                Widgets.Label(multiplierLabelRect, "BMC_SettingsRewardMultiplier".Translate() + ":");
                string multiplierFieldName = "BMC_Multiplier_" + weight.id;
                // A click outside the focused field commits what was typed and drops focus;
                // without this, the text would stay uncommitted while focus lingered.
                if (Event.current.type == EventType.MouseDown
                    && GUI.GetNameOfFocusedControl() == multiplierFieldName
                    && !multiplierFieldRect.Contains(Event.current.mousePosition))
                {
                    CommitMultiplierBuffer(weight, ref multiplierBuffer);
                    GUI.FocusControl(null);
                }

                // Naming the field lets the focus checks above and below tell whether this row's
                // field has focus.
                GUI.SetNextControlName(multiplierFieldName);
                string previousMultiplierBuffer = multiplierBuffer;
                multiplierBuffer = Widgets.TextField(multiplierFieldRect, multiplierBuffer);
                multiplierBuffers[weight.id] = multiplierBuffer;
                // Any change to the text marks the row as being edited, which arms the commit
                // below.
                if (multiplierBuffer != previousMultiplierBuffer)
                {
                    editingMultiplierIds.Add(weight.id);
                }

                // Commits as soon as an edited field no longer has focus, for example after
                // tabbing away.
                if (editingMultiplierIds.Contains(weight.id)
                    && GUI.GetNameOfFocusedControl() != multiplierFieldName)
                {
                    CommitMultiplierBuffer(weight, ref multiplierBuffer);
                }

                // Normalizing first keeps the label in step with the value that is actually
                // stored.
                weight.weight = RewardWeightSetting.Normalize(weight.weight);
                Widgets.Label(weightLabelRect, "BMC_SettingsRewardWeight".Translate(weight.weight.ToString("0.0")));
                // Slider output is clamped to 0–20 and rounded to tenths by Normalize.
                weight.weight = RewardWeightSetting.Normalize(Widgets.HorizontalSlider(sliderRect, weight.weight, 0f, 20f));
            }
        }

        public override void WriteSettings()
        {
            // Uncommitted text is committed first, so a value typed just before closing is still
            // saved.
            CommitMultiplierBuffers();
            base.WriteSettings();
        }

        /// <summary>
        /// Commits every reward row; a row with no buffer is committed from its current multiplier,
        /// which just normalizes it.
        /// </summary>
        public void CommitMultiplierBuffers()
        {
            foreach (RewardWeightSetting weight in Settings.RewardWeights)
            {
                string buffer = multiplierBuffers.TryGetValue(weight.id, out string existingBuffer)
                    ? existingBuffer
                    : weight.valueMultiplier.ToString("0.00");
                CommitMultiplierBuffer(weight, ref buffer);
            }
        }

        /// <summary>
        /// Text that fails to parse keeps the current multiplier. Either way the value is
        /// normalized, the buffer is rewritten as "0.00", and the edit flag is cleared. Typing "7"
        /// clamps to 5 and shows "5.00"; "0.01" is below 0.05, so it becomes 1 and shows "1.00".
        /// </summary>
        private void CommitMultiplierBuffer(RewardWeightSetting weight, ref string buffer)
        {
            if (TryParseMultiplier(buffer, out float parsedMultiplier))
            {
                weight.valueMultiplier = RewardWeightSetting.NormalizeMultiplier(parsedMultiplier);
            }
            else
            {
                weight.valueMultiplier = RewardWeightSetting.NormalizeMultiplier(weight.valueMultiplier);
            }

            buffer = weight.valueMultiplier.ToString("0.00");
            multiplierBuffers[weight.id] = buffer;
            editingMultiplierIds.Remove(weight.id);
        }

        private void ResetMultiplierBuffers()
        {
            multiplierBuffers.Clear();
            foreach (RewardWeightSetting weight in Settings.RewardWeights)
            {
                multiplierBuffers[weight.id] = weight.valueMultiplier.ToString("0.00");
            }
        }

        /// <summary>
        /// Tries the current culture's number format first, then tries again with commas turned
        /// into dots; null input fails both times.
        /// </summary>
        private static bool TryParseMultiplier(string value, out float parsed)
        {
            // Group separators are not accepted, so "1,5" is not read as 15 where the comma groups
            // thousands.
            if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed))
            {
                return true;
            }

            return float.TryParse(value?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed);
        }

        private void DrawRecruitRaceSettings(Listing_Standard listing)
        {
            List<ThingDef> races = RecruitRaceUtility.AllSelectableRaces();
            listing.Label("BMC_SettingsRecruitRaces".Translate());
            listing.Label("BMC_SettingsRecruitRacesTip".Translate());

            if (races.NullOrEmpty())
            {
                listing.Label("BMC_SettingsRecruitRacesNone".Translate());
                return;
            }

            // If the selection is empty and races exist, this refills it with every race, so an
            // empty selection never lasts past the next frame.
            Settings.EnsureRecruitRaceDefaults(races);

            foreach (ThingDef race in races)
            {
                bool selected = Settings.selectedRecruitRaceDefNames.Contains(race.defName);
                listing.CheckboxLabeled(race.LabelCap, ref selected, race.defName);
                if (selected)
                {
                    // The Contains check prevents duplicate names in the list; unticking removes
                    // the name.
                    if (!Settings.selectedRecruitRaceDefNames.Contains(race.defName))
                    {
                        Settings.selectedRecruitRaceDefNames.Add(race.defName);
                    }
                }
                else
                {
                    Settings.selectedRecruitRaceDefNames.Remove(race.defName);
                }
            }
        }
    }
}
