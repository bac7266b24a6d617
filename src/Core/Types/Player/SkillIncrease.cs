using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Player;

/// <summary>
/// Logs when a skill's displayed (floored) level goes up.
/// </summary>
public class SkillIncrease : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Skills_RaiseSkill_Patch)
        );
    }

    /// <summary>
    /// Maps a player ID string to the last logged, or lowered, integer level for each skill. The
    /// first sighting of a skill only records it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<Skills.SkillType, int>> LastSkillLevels = new();

    /*
     * Prefix patch for Skills.RaiseSkill.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;SkillIncrease;CurrentUnixTimeStamp
     * Harmony patch to call SkillIncrease.Skills_RaiseSkill_Patch.Prefix() on Skills.RaiseSkill()
     */
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    private static class Skills_RaiseSkill_Patch
    {
        /// <summary>
        /// A Prefix reads the level before this raise is applied, so a level-up is noticed on the
        /// next RaiseSkill call after the threshold was crossed.
        /// </summary>
        private static void Prefix(Skills __instance, Skills.SkillType skillType, float factor)
        {
            // Check if this is the local player being modified
            if (__instance == null || __instance.m_player == null || __instance.m_player != global::Player.m_localPlayer)
                return;
            
            // Get the skill before it is updated
            Skills.Skill skill = __instance.GetSkill(skillType);
            // GetSkill is guarded in case it yields nothing for this type.
            if (skill == null) return;
            
            // Get current level (float)
            float newLevelFloat = skill.m_level;
            // Calculate the "displayed" level by floor-ing the float level
            int newLevelInt = Mathf.FloorToInt(newLevelFloat);
            
            // Ensure a dictionary entry exists for this player
            string playerId = __instance.m_player.GetPlayerID().ToString();
            if (!LastSkillLevels.ContainsKey(playerId))
            {
                LastSkillLevels[playerId] = new Dictionary<Skills.SkillType, int>();
            }

            // The first call for a skill this session only records its baseline and logs nothing.
            if (!LastSkillLevels[playerId].ContainsKey(skillType))
            {
                // First time seeing this skill type, just record the level
                LastSkillLevels[playerId][skillType] = newLevelInt;
            }
            else
            {
                int previousLevelInt = LastSkillLevels[playerId][skillType];
                
                // Log and raise the baseline if the new displayed level is higher; a lower level, as
                // after a death, lowers it, so the levels regained are logged again.
                if (newLevelInt > previousLevelInt)
                {
                    // The baseline is raised before logging, so a level is reported once.
                    LastSkillLevels[playerId][skillType] = newLevelInt;
                    
                    SafeLogWithAction(
                        Logger.LogType.SkillIncrease, 
                        __instance.m_player,
                        $"Skill level up: {skillType} from level {previousLevelInt} to {newLevelInt}"
                    );
                }
                else if (newLevelInt < previousLevelInt)
                {
                    LastSkillLevels[playerId][skillType] = newLevelInt;
                }
            }
        }
    }
}
