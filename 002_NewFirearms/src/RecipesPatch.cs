/*
 * Three Harmony postfixes run after the game sets up recipes, loads a language and registers
 * console commands. The recipe postfix puts the mod's recipes from Plugin.recipes into the slots
 * of matched vanilla recipes and appends any left over. The locale postfix swaps one description
 * string during multiplayer. The console postfix adds a command that runs the body's harm routine
 * with a held, ready gun.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NewFirearms
{
	[HarmonyPatch(typeof(Recipes), "SetUpRecipes")]
	class RecipesPatch
	{
		private static readonly HashSet<string> VanillaRecipesToRemove = new()
		{	
			"makeshiftrifle",
			"smallmagazine",
			"riflemagazine",
			"boxof12gauge"
		};

		private static void Postfix()
		{
			// Counts mod recipes used so far; the second loop appends those not yet placed. With
			// three matched slots and five mod recipes, the first three replace slots and the last
			// two are appended.
			int index = 0;
			for (int i = Recipes.recipes.Count -1; i >= 0; i--) // Reverse to fill lastly added recipes first
			{
				string resultId = Recipes.recipes[i].result.id;
				if (VanillaRecipesToRemove.Contains(resultId))
				{
					if (index >= Plugin.recipes.Count)
					{
						// With more matches than mod recipes, the remaining matched vanilla
						// recipes stay and nothing is appended.
						Debug.LogError("[NewFirearms] Unable to patch recipes! No replacment left.");
						return;
					}
					Debug.Log(string.Format("[NewFirearms] Replace recipe at {0} for {1}", i, Plugin.recipes[index].result.id));
					Plugin.recipes[index].hasMadeBefore = false;
					Plugin.recipes[index].specialKnown = false;
					// Keeps each recipe's stored index equal to its list position.
					Plugin.recipes[index].index = i;
					Recipes.recipes[i] = Plugin.recipes[index];
					index++;
				}
			}
			for (; index < Plugin.recipes.Count; index++)
			{
				Debug.Log(string.Format("[NewFirearms] Added recipe at {0} for {1}", Recipes.recipes.Count, Plugin.recipes[index].result.id));
				Plugin.recipes[index].hasMadeBefore = false;
				Plugin.recipes[index].specialKnown = false;
				Plugin.recipes[index].index = Recipes.recipes.Count;
				Recipes.recipes.Add(Plugin.recipes[index]);
			}
		}
	}

	[HarmonyPatch(typeof(Locale), "LoadLanguage")]
	class LocalePatch
	{
		/// <summary>
		/// Running after that patch lets this string overwrite whatever it set.
		/// </summary>
		[HarmonyAfter("net.cucorelib")]
		private static void Postfix()
		{
			if (Plugin.MultiplayerActive && Locale.currentLang != null)
			{
				Locale.currentLang.other["runsetnewfirearms.gundmgmultdsc"] = ModLocale.Get("runsetnewfirearms.gundmgmultdsc.mp");
			}
		}
	}

	[HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
	class ConsoleScriptPatch
	{
		private static void Postfix(ConsoleScript __instance)
		{
			ConsoleScript.Commands.Add(new Command(
				"suicide",
				ModLocale.Get("newfirearms.command.suicide.description"),
				delegate (string[] args)
				{
					if(!PlayerCamera.main.body.FindByTagThorough("gun", out Item gun)) {
						Debug.Log(ModLocale.Get("newfirearms.command.suicide.noGun"));
						return;
					}

					if(!gun.GetComponent<RshGun>().IsReady()) {
						Debug.Log(ModLocale.Get("newfirearms.command.suicide.notReady"));
						return;
					}

					if(!Plugin.MultiplayerActive || Plugin.IsHost()) {
						// Happiness is dropped only around AttemptHarm and then restored; clients
						// that are not host send a request instead.
						float oldHappiness = PlayerCamera.main.body.happiness;
						PlayerCamera.main.body.happiness = -100000F;
						PlayerCamera.main.body.harmer.AttemptHarm();
						PlayerCamera.main.body.happiness = oldHappiness;
					} else {
						SelfHarmerPatch.RequestGunSuicide();
					}
				},
				new Dictionary<int, List<string>>(),
				System.Array.Empty<(string, string)>()
			));
		}
	}
}
