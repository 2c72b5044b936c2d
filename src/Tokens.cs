/*
 * Declares the language keys for all player-facing text, and in Register binds each key to its
 * English string through R2API's LanguageAPI. Other code passes these constants to naming and chat
 * calls, such as BodyName, UltraName and AwakenBegin in the awaken state. The key value is the
 * only thing shared between a constant and its Add call. Strings use the game's style tags and
 * rich-text color and size tags, and several hold a {0} slot that the sender fills.
 */
using LanguageAPI = R2API.LanguageAPI;

namespace CocoaBoss
{
    // All player-facing text, registered through the Language API so no language JSON is needed.
    internal static class Tokens
    {
        /// <summary>
        /// The quoted value is the lookup key. Changing the value affects both its Add call and
        /// every caller, because both read the same constant. Renaming the C# member alone changes
        /// nothing the game sees.
        /// </summary>
        public const string BodyName = "COCOA_BODY_NAME";
        public const string BodySubtitle = "COCOA_BODY_SUBTITLE";
        public const string BodyLore = "COCOA_BODY_LORE";
        public const string StageName = "COCOA_STAGE_NAME";
        public const string StageSubtitle = "COCOA_STAGE_SUBTITLE";
        /// <summary>
        /// The Context keys hold short labels such as "Pet", "Banish" or "Discombobulate". These
        /// are kept apart from the chat messages that announce what happened.
        /// </summary>
        public const string PetContext = "COCOA_PET_CONTEXT";
        public const string TreatName = "COCOA_TREAT_NAME";
        public const string PortalContext = "COCOA_PORTAL_CONTEXT";
        public const string PortalMessage = "COCOA_PORTAL_MESSAGE";
        public const string ContinueContext = "COCOA_CONTINUE_CONTEXT";
        public const string FinishContext = "COCOA_FINISH_CONTEXT";
        /// <summary>
        /// BarkWarning tells players the two ways to stop the bark, a treat or a pet. PetMessage
        /// and TreatMessage report which one a player used.
        /// </summary>
        public const string BarkWarning = "COCOA_BARK_WARNING";
        public const string PetMessage = "COCOA_PET_MESSAGE";
        public const string TreatMessage = "COCOA_TREAT_MESSAGE";
        public const string SuperName = "COCOA_SUPER_NAME";
        public const string MechaName = "COCOA_MECHA_NAME";
        public const string DivineName = "COCOA_DIVINE_NAME";
        public const string PupName = "COCOA_PUP_NAME";
        public const string AscendBegin = "COCOA_ASCEND_BEGIN";
        public const string DivineArrive = "COCOA_DIVINE_ARRIVE";
        public const string HordeCleared = "COCOA_HORDE_CLEARED";
        public const string AssembleDone = "COCOA_ASSEMBLE_DONE";
        public const string MeteorWarning = "COCOA_METEOR_WARNING";
        public const string MeteorEat = "COCOA_METEOR_EAT";
        public const string MeteorThrow = "COCOA_METEOR_THROW";
        public const string FinaleBegin = "COCOA_FINALE_BEGIN";
        public const string FinaleFly = "COCOA_FINALE_FLY";
        public const string FinaleControls = "COCOA_FINALE_CONTROLS";
        public const string BanishContext = "COCOA_BANISH_CONTEXT";
        /// <summary>
        /// Banished is both this key and the text of its message. Its {0} slot takes the name of
        /// whoever banished Cocoa.
        /// </summary>
        public const string Banished = "COCOA_BANISHED";
        public const string GoldenBoneContext = "COCOA_GOLDEN_BONE_CONTEXT";
        public const string GoldenBoneFound = "COCOA_GOLDEN_BONE_FOUND";
        public const string GoldenBoneHint = "COCOA_GOLDEN_BONE_HINT";
        public const string SuperAscend = "COCOA_SUPER_ASCEND";
        public const string SuperArrive = "COCOA_SUPER_ARRIVE";
        public const string EyeBeamWarning = "COCOA_EYEBEAM_WARNING";
        public const string CorruptBegin = "COCOA_CORRUPT_BEGIN";
        public const string CorruptArrive = "COCOA_CORRUPT_ARRIVE";
        public const string GrabWarning = "COCOA_GRAB_WARNING";
        public const string Grabbed = "COCOA_GRABBED";
        public const string DiscombobulateContext = "COCOA_DISCOMBOBULATE_CONTEXT";
        public const string Discombobulated = "COCOA_DISCOMBOBULATED";
        public const string Infected = "COCOA_INFECTED";
        public const string Explode = "COCOA_EXPLODE";
        /// <summary>
        /// The quick-fight keys are the label and description for a start option, not fight
        /// messages.
        /// </summary>
        public const string QuickFightButton = "COCOA_QUICKFIGHT_BUTTON";
        public const string QuickFightDesc = "COCOA_QUICKFIGHT_DESC";
        public const string UltraName = "COCOA_ULTRA_NAME";
        public const string SupremeName = "COCOA_SUPREME_NAME";
        public const string TurretName = "COCOA_TURRET_NAME";
        public const string AwakenBegin = "COCOA_AWAKEN_BEGIN";
        public const string UltraArrive = "COCOA_ULTRA_ARRIVE";
        public const string UIGrabWarning = "COCOA_UI_GRAB_WARNING";
        public const string UIGrabbed = "COCOA_UI_GRABBED";
        public const string BeamBegin = "COCOA_BEAM_BEGIN";
        public const string BeamContext = "COCOA_BEAM_CONTEXT";
        public const string BeamLost = "COCOA_BEAM_LOST";
        public const string BeamWon = "COCOA_BEAM_WON";
        public const string SupremeArrive = "COCOA_SUPREME_ARRIVE";
        public const string TurretsCleared = "COCOA_TURRETS_CLEARED";
        public const string SupremeExplode = "COCOA_SUPREME_EXPLODE";
        public const string MinionName = "COCOA_MINION_NAME";
        /// <summary>
        /// A key need not match its member's name: ItemName and the three keys after it use the
        /// NOFEAR prefix.
        /// </summary>
        public const string ItemName = "COCOA_NOFEAR_NAME";
        public const string ItemPickup = "COCOA_NOFEAR_PICKUP";
        public const string ItemDesc = "COCOA_NOFEAR_DESC";
        public const string ItemLore = "COCOA_NOFEAR_LORE";

        /// <summary>
        /// Each Add binds one key. The order of the calls does not matter, so MeteorThrow and
        /// MeteorEat are registered later than they are declared with no effect.
        /// </summary>
        public static void Register()
        {
            LanguageAPI.Add(BodyName, "Cocoa");
            LanguageAPI.Add(BodySubtitle, "The Goodest Boy");
            // The lore strings here and at the end are plain text with no style tags.
            LanguageAPI.Add(BodyLore, "A Maltese Shih Tzu the size of a house. He is not angry. He just really, really wants your attention.");

            LanguageAPI.Add(StageName, "Cocoa's Island");
            LanguageAPI.Add(StageSubtitle, "Above Corona del Mar");

            LanguageAPI.Add(PetContext, "Pet");
            LanguageAPI.Add(TreatName, "Dog Treat");
            LanguageAPI.Add(PortalContext, "Enter the Golden Portal");
            // Named styles such as cIsUtility, cIsHealth, cIsHealing and cIsDamage pick the game's
            // own text colors. The color=# and size=% tags used further down are plain rich-text
            // tags.
            LanguageAPI.Add(PortalMessage, "<style=cIsUtility>Something fluffy waits above the shore...</style>");
            LanguageAPI.Add(ContinueContext, "Continue the run");
            LanguageAPI.Add(FinishContext, "Finish the run");
            LanguageAPI.Add(BarkWarning, "<style=cIsHealth>Cocoa is barking!</style> Grab a <style=cIsUtility>treat</style> or get close and <style=cIsUtility>pet</style> him!");
            // A {0} slot is filled only by the code that sends the message. Sending one of these
            // keys without an argument leaves the slot unfilled.
            LanguageAPI.Add(PetMessage, "<style=cIsHealing>{0} pet Cocoa. Who's a good boy?</style>");
            LanguageAPI.Add(TreatMessage, "<style=cIsHealing>{0} found a treat! Cocoa stops barking.</style>");

            LanguageAPI.Add(SuperName, "Super Cocoa");
            LanguageAPI.Add(SuperAscend, "<style=cIsUtility>Cocoa rises into the sky...</style>");
            LanguageAPI.Add(MechaName, "Mecha Cocoa");
            // The question-mark name is literal text. It is repeated inside several later
            // messages, so renaming this form means editing each of those strings as well.
            LanguageAPI.Add(DivineName, "??? Cocoa ???");
            LanguageAPI.Add(PupName, "Little Cocoa");
            LanguageAPI.Add(AscendBegin, "<color=#FFF1C4>Mecha Cocoa's rockets fall away. He rises higher... and higher...</color>");
            LanguageAPI.Add(DivineArrive, "<color=#FFF1C4><size=125%>??? COCOA ???</size></color> <style=cIsHealth>shines down on the island. Defeat the horde of Little Cocoas!</style>");
            LanguageAPI.Add(HordeCleared, "<color=#C9A0FF>The light goes out. Something is coming down...</color>");
            LanguageAPI.Add(AssembleDone, "<color=#E0E0E0><size=120%>??? COCOA ???</size></color> <style=cIsHealth>has taken a new form. Watch for his pounce!</style>");

            LanguageAPI.Add(MeteorWarning, "<color=#FFB060>??? Cocoa ??? reaches into the sky...</color>");
            LanguageAPI.Add(FinaleBegin, "<color=#C9A0FF><size=125%>??? Cocoa ??? tears the island apart!</size></color>");
            LanguageAPI.Add(FinaleFly, "<color=#9CF0FF><size=120%>The island is gone - you can FLY!</size></color> <style=cIsHealth>Chase him into the eye of the storm and BANISH him!</style>");
            LanguageAPI.Add(FinaleControls, "<style=cIsUtility>Flying: look where you want to go and move forward. Jump = up, Sprint = boost.</style>");
            LanguageAPI.Add(BanishContext, "Banish");
            LanguageAPI.Add(Banished, "<color=#FFFFFF><size=120%>{0} banished ??? Cocoa ???!</size></color>");
            LanguageAPI.Add(GoldenBoneContext, "Golden Bone");
            LanguageAPI.Add(GoldenBoneFound, "<color=#FFD54A>{0} found the Golden Bone!</color> <style=cIsUtility>A golden portal will open when the teleporter is charged...</style>");
            LanguageAPI.Add(GoldenBoneHint, "<color=#FFD54A>Something golden glints somewhere on this stage...</color>");
            LanguageAPI.Add(MeteorThrow, "<color=#FFB060>??? Cocoa ??? hurls the meteors!</color> <style=cIsHealth>Get out of the red circles!</style>");
            // The +10% in this message is fixed text and is not read from any value.
            LanguageAPI.Add(MeteorEat, "<style=cIsHealing>??? Cocoa ??? crushed a meteor into a cookie and ate it (+10% health)!</style>");

            // Super Cocoa + his corrupt realm.
            LanguageAPI.Add(SuperArrive, "<color=#FFD54A><size=120%>SUPER COCOA</size></color> <style=cIsHealth>has arrived. The world dissolves into the storm - use the rock pillars!</style>");
            LanguageAPI.Add(EyeBeamWarning, "<color=#FFD54A>Super Cocoa's eyes are charging!</color> <style=cIsHealth>Get behind a pillar!</style>");
            LanguageAPI.Add(CorruptBegin, "<color=#7CFF5A>Something is wrong with Cocoa...</color> <style=cIsHealth>The island is cracking!</style>");
            LanguageAPI.Add(CorruptArrive, "<color=#7CFF5A><size=120%>MECHA COCOA</size></color> <style=cIsHealth>The island splits! Paths are forming across the chasm. Stay out of his gas!</style>");
            LanguageAPI.Add(GrabWarning, "<color=#7CFF5A>Cocoa is winding up a lunge!</color> <style=cIsUtility>Dodge sideways!</style>");
            LanguageAPI.Add(Grabbed, "<style=cIsHealth>Cocoa grabbed {0}!</style> <style=cIsUtility>Run up to him and Discombobulate him!</style>");
            LanguageAPI.Add(DiscombobulateContext, "Discombobulate");
            LanguageAPI.Add(Discombobulated, "<style=cIsHealing>{0} discombobulated Cocoa!</style> He's dazed.");
            LanguageAPI.Add(Infected, "<color=#7CFF5A>{0} is infected!</color>");
            LanguageAPI.Add(Explode, "<color=#FF66FF><size=130%>Cocoa explodes into stardust.</size></color> <style=cIsHealing>The storm clears and the island mends.</style>");

            LanguageAPI.Add(QuickFightButton, "Fight Cocoa");
            // The item count, difficulty and timer wording are also fixed text in this string.
            LanguageAPI.Add(QuickFightDesc, "Go straight to Cocoa's Island: pick up to 50 items, then your survivor. Monsoon, with the timer at HAHAHAHA.");

            // Ultra Instinct form, Grand Supreme, and the final Mini Cocoas.
            LanguageAPI.Add(UltraName, "Ultra Instinct Cocoa");
            LanguageAPI.Add(SupremeName, "Grand Supreme Cocoa");
            LanguageAPI.Add(TurretName, "Mini Cocoa");
            // AwakenBegin is broadcast by the server when the awaken state starts. UltraArrive is
            // broadcast when the new name appears at 14.8 seconds.
            LanguageAPI.Add(AwakenBegin, "<color=#BFE6FF><size=120%>...the Banish didn't hold.</size></color> <style=cIsUtility>Cocoa's aura holds you in place.</style>");
            LanguageAPI.Add(UltraArrive, "<color=#BFE6FF><size=130%>ULTRA INSTINCT COCOA</size></color> <style=cIsHealth>He moves before you can. Watch the rings and the dash lines!</style>");
            // UIGrabWarning and UIGrabbed both take a player name in {0}.
            LanguageAPI.Add(UIGrabWarning, "<color=#BFE6FF>Ultra Instinct Cocoa locks onto {0}!</color> <style=cIsUtility>Get out of the ring!</style>");
            LanguageAPI.Add(UIGrabbed, "<style=cIsHealth>Ultra Instinct Cocoa is everywhere around {0}!</style>");
            LanguageAPI.Add(BeamBegin, "<color=#BFE6FF><size=120%>Ultra Instinct Cocoa is charging his beam!</size></color> <style=cIsDamage>Everyone to the RED PEDESTALS and MASH Interact!</style>");
            // BeamContext is the label shown for the mash input that BeamBegin asks players to
            // use.
            LanguageAPI.Add(BeamContext, "FIRE! (mash)");
            LanguageAPI.Add(BeamLost, "<style=cIsHealth>His beam overpowers yours! Mash faster!</style>");
            LanguageAPI.Add(BeamWon, "<color=#FF6A6A><size=125%>Your beam breaks through!</size></color>");
            LanguageAPI.Add(SupremeArrive, "<color=#E4B8FF><size=135%>GRAND SUPREME COCOA</size></color> <style=cIsHealth>has swallowed the universe. Destroy the Mini Cocoas and dodge their lasers!</style>");
            LanguageAPI.Add(TurretsCleared, "<color=#E4B8FF>The Mini Cocoas are gone. Grand Supreme Cocoa comes down - take cover!</color>");
            LanguageAPI.Add(MinionName, "Multiverse Pup");
            LanguageAPI.Add(SupremeExplode, "<color=#FF66FF><size=130%>Grand Supreme Cocoa explodes - and the universe comes pouring back out.</size></color>");

            LanguageAPI.Add(ItemName, "No Fear");
            LanguageAPI.Add(ItemPickup, "Deal more damage the longer you stay in combat.");
            // The item text is built once from the config values at the moment Register runs.
            // "0.#" shows at most one decimal, so 3 prints as "3" and 1.234 as "1.2". With
            // settings of 2, 5, 10 and 5 it reads "Every 2s you stay in combat, gain +5% damage,
            // up to 10 (+5 per stack) times. Resets when you leave combat."
            LanguageAPI.Add(ItemDesc, string.Format("Every <style=cIsUtility>{0:0.#}s</style> you stay in combat, gain <style=cIsDamage>+{1:0.#}% damage</style>, ",
                    ModConfig.NoFearSecondsPerStack.Value, ModConfig.NoFearDamagePerStack.Value) +
                string.Format("up to <style=cIsDamage>{0}</style> <style=cStack>(+{1} per stack)</style> times. ",
                    ModConfig.NoFearMaxStacks.Value, ModConfig.NoFearMaxStacksPerExtraItem.Value) +
                "Resets when you leave combat.");
            // The lore is two literals joined with +, which makes up one string.
            LanguageAPI.Add(ItemLore, "Cocoa was eleven pounds of fluff and he was afraid of nothing. Not the vacuum, not the bath, not the mail truck. " +
                "Somewhere along the way he got very, very big, and he still was not afraid of anything. Wear his tag and neither will you.");
        }
    }
}
