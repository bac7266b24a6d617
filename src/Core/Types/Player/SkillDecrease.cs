using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Player;
using System = global::System;

/// <summary>
/// Logs displayed (floored) skill levels lost when all skills are lowered, as on death.
/// </summary>
public class SkillDecrease : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Skills_LowerAllSkills_Patch)
        );
    }

    /// <summary>
    /// Maps a player ID string to the skill types seen at a lowering; a loss is logged from the
    /// current level. It is separate from SkillIncrease's map.
    /// </summary>
    private static readonly Dictionary<string, HashSet<Skills.SkillType>> TrackedSkills = new();

    /*
     * Prefix patch for Skills.LowerAllSkills.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;SkillDecrease;CurrentUnixTimeStamp
     * Harmony patch to call SkillDecrease.Skills_LowerAllSkills_Patch.Prefix() on Skills.LowerAllSkills()
     */
    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    private static class Skills_LowerAllSkills_Patch
    {
        /// <summary>
        /// A Prefix is used so the levels are read before they are lowered. The new level is
        /// predicted by multiplying by factor.
        /// </summary>
        private static void Prefix(Skills __instance, float factor)
        {
            // Check if this is the local player being modified
            if (__instance == null || __instance.m_player == null || __instance.m_player != global::Player.m_localPlayer)
                return;
            
            string playerId = __instance.m_player.GetPlayerID().ToString();
            
            // Ensure a dictionary entry exists for this player
            if (!TrackedSkills.ContainsKey(playerId))
            {
                // This happens on the first lowering for a player, so every skill is merely
                // initialized and no loss can be reported that time.
                TrackedSkills[playerId] = new HashSet<Skills.SkillType>();
            }

            // Track which skills changed
            bool hasSkillChanges = false;
            System.Text.StringBuilder skillChanges = new System.Text.StringBuilder();

            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> skill in __instance.m_skillData)
            {
                // Skip invalid skills
                if (skill.Key == Skills.SkillType.None || skill.Key == Skills.SkillType.All)
                    continue;

                float currentLevelFloat = skill.Value.m_level;
                // The whole-number level shown to the player; fractional progress is ignored.
                int currentLevel = Mathf.FloorToInt(currentLevelFloat);
                
                // Check if this skill was tracked before
                if (TrackedSkills[playerId].Contains(skill.Key))
                {
                    // Calculate what the level will become after decrease
                    float newLevelFloat = currentLevelFloat * factor;
                    // The predicted level multiplies the current level by factor. For example,
                    // 37.6 × 0.95 = 35.72, which floors to 35, so the shown 37 is logged as "37 →
                    // 35". Levels regained since the last lowering count, as the current level is read.
                    int newLevel = Mathf.FloorToInt(newLevelFloat);
                    
                    // If level will decrease
                    if (newLevel < currentLevel)
                    {
                        skillChanges.Append($"  {skill.Key}: {currentLevel} → {newLevel}\n");
                        hasSkillChanges = true;
                    }
                }
                else
                {
                    // First time tracking this skill, initialize it
                    TrackedSkills[playerId].Add(skill.Key);
                }
            }
            
            // Log skill level decrease if any changes occurred
            if (hasSkillChanges)
            {
                // All affected skills are combined into one entry, along with the death penalty
                // factor.
                SafeLogWithAction(
                    Logger.LogType.SkillDecrease, 
                    __instance.m_player,
                    $"Skill levels lost (death penalty factor: {factor:F2}):\n{skillChanges}"
                );
            }
        }
    }
}
