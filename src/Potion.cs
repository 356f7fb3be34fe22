/*
 * Clones an existing mead item into a new drinkable item whose effect lets the drinker stand on
 * water, then registers it, its status effect and a one-ingredient cauldron recipe with the game.
 * Build runs after the object database wakes or copies another database, and after the network
 * scene wakes. It creates the clone and effect once, then adds them to whichever database or scene
 * it is given, skipping anything already present. While active, the effect marks its character on
 * each update. The UpdateMotion prefix reads that mark and holds the character at the liquid
 * surface.
 */
#nullable enable
// Gemada Divina: item próprio, receita no caldeirão e andar sobre a água.

using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalriTia
{
	internal static class Potion
	{
		private const string Prefab = "DalriTiaGemadaDivina";
		private const string Source = "MeadSwimmer";
		private const string Cost = "DragonEgg";
		private const string Station = "piece_cauldron";
		private const string Display = "Gemada Divina";

		/// <summary>
		/// The shelf is an inactive parent that survives scene loads, so the clone parented to it
		/// stays inactive and is kept between scenes.
		/// </summary>
		private static GameObject? shelf;
		private static GameObject? item;
		private static WaterWalk? effect;
		/// <summary>
		/// Remembers which local player already had recipes refreshed, so Tick refreshes each new
		/// player object once rather than every call.
		/// </summary>
		private static Player? taught;

		private static readonly
			AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> Named =
			AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
		private static readonly Action<Player> RefreshKnown =
			AccessTools.MethodDelegate<Action<Player>>(
				AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));
		private static readonly
			AccessTools.FieldRef<Character, float> SwimTimer =
			AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
		private static readonly
			AccessTools.FieldRef<Character, float> LastGround =
			AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
		private static readonly
			AccessTools.FieldRef<Character, float> MaxAir =
			AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
		private static readonly
			AccessTools.FieldRef<Character, Rigidbody?> Body =
			AccessTools.FieldRefAccess<Character, Rigidbody?>("m_body");

		internal static bool Enabled = true;
		/// <summary>
		/// Read only when the effect is first created, so later changes do not alter its duration;
		/// 15 minutes gives a ttl of 900 seconds.
		/// </summary>
		internal static float Minutes = 15f;

		[HarmonyPostfix, HarmonyPriority(Priority.Low),
			HarmonyPatch(typeof(ObjectDB), "Awake")]
		private static void OnDbAwake(ObjectDB __instance) => Build(__instance);

		[HarmonyPostfix, HarmonyPriority(Priority.Low),
			HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
		private static void OnDbCopy(ObjectDB __instance) => Build(__instance);

		[HarmonyPostfix,
			HarmonyPatch(typeof(ZNetScene), "Awake")]
		private static void OnSceneAwake(ZNetScene __instance)
		{
			// The scene may wake after the database was built, so the item is added here and Build
			// reruns, giving Cook a chance to find the cauldron prefab now present.
			PutInScene(__instance);
			if (ObjectDB.instance != null)
				Build(ObjectDB.instance);
		}

		/// <summary>
		/// Has no caller here; it only does work once the item exists and a new local player
		/// appears.
		/// </summary>
		internal static void Tick()
		{
			try
			{
				if (!Enabled || item == null)
					return;
				var player = Player.m_localPlayer;
				if (player == null || player == taught)
					return;
				taught = player;
				RefreshKnown(player);
			}
			catch (Exception e)
			{
				Debug.LogWarning($"[QOL TORDETOR] falha ao revisar as receitas conhecidas: {e.Message}");
			}
		}

		private static void Build(ObjectDB db)
		{
			try
			{
				if (!Enabled || db == null || db.m_items == null)
					return;
				var source = db.GetItemPrefab(Source);
				if (source == null)
					return;

				// The item and effect are created once, so every later database receives the same
				// objects.
				if (item == null)
				{
					if (shelf == null)
					{
						shelf = new GameObject("DalriTiaShelf");
						shelf.SetActive(false);
						UnityEngine.Object.DontDestroyOnLoad(shelf);
					}
					item = UnityEngine.Object.Instantiate(source, shelf.transform);
					item.name = Prefab;
					var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
					shared.m_name = Display;
					shared.m_description = "One Moder egg, beaten into something the water respects. Drink it and the surface carries you for a while.";
					shared.m_maxStackSize = 10;

					effect = ScriptableObject.CreateInstance<WaterWalk>();
					effect.name = Prefab;
					effect.m_name = Display;
					effect.m_ttl = Minutes * 60f;
					// Uses the clone's first icon, or none when the icon array is missing or
					// empty.
					effect.m_icon = shared.m_icons is { Length: > 0 } ? shared.m_icons[0] : null;
					effect.m_startMessageType = MessageHud.MessageType.Center;
					effect.m_startMessage = "The water holds you";
					effect.m_stopMessageType = MessageHud.MessageType.Center;
					effect.m_stopMessage = "The water lets go";
					effect.m_tooltip = "You walk on water";
					// Linking the effect here is what makes drinking the item apply WaterWalk.
					shared.m_consumeStatusEffect = effect;
				}

				if (!db.m_StatusEffects.Contains(effect))
					db.m_StatusEffects.Add(effect!);

				// Checked by name; Refresh rebuilds the database lookups so later GetItemPrefab
				// calls find the item.
				if (db.GetItemPrefab(Prefab) == null)
				{
					db.m_items.Add(item);
					Refresh(db);
					Debug.Log($"[QOL TORDETOR] [Potion] {Display} registrada");
				}

				PutInScene(ZNetScene.instance);
				Cook(db);
			}
			catch (Exception e)
			{
				Debug.LogWarning($"[QOL TORDETOR] falha ao criar a poção: {e.Message}");
			}
		}

		private static void Refresh(ObjectDB db)
		{
			// Tries UpdateRegisters first and falls back to UpdateItemHashes; if neither exists,
			// nothing is refreshed.
			var method = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")
				?? AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes");
			method?.Invoke(db, null);
		}

		private static void PutInScene(ZNetScene? scene)
		{
			if (item == null || scene == null || scene.m_prefabs == null)
				return;
			// The named-prefab table is keyed by this hash, so a present key means the item is
			// already registered and m_prefabs is not given a duplicate.
			int hash = Prefab.GetStableHashCode();
			var named = Named(scene);
			if (named == null || named.ContainsKey(hash))
				return;
			scene.m_prefabs.Add(item);
			named[hash] = item!;
		}

		private static void Cook(ObjectDB db)
		{
			const string Name = "Recipe_DalriTiaGemadaDivina";
			// The recipe is identified by its name, so repeated Build calls add it once.
			foreach (var existing in db.m_recipes)
			{
				if (existing != null && existing.name == Name)
					return;
			}
			var cost = db.GetItemPrefab(Cost)?.GetComponent<ItemDrop>();
			var table = ZNetScene.instance?.GetPrefab(Station)?.GetComponent<CraftingStation>();
			// Without the egg item or the cauldron prefab, the recipe is skipped for now and
			// retried on the next Build.
			if (cost == null || table == null)
				return;

			var recipe = ScriptableObject.CreateInstance<Recipe>();
			recipe.name = Name;
			recipe.m_item = item!.GetComponent<ItemDrop>();
			recipe.m_amount = 1;
			recipe.m_enabled = true;
			recipe.m_craftingStation = table;
			recipe.m_minStationLevel = 1;
			recipe.m_resources = new[] { new Piece.Requirement
				{ m_resItem = cost, m_amount = 1, m_amountPerLevel = 0 } };
			db.m_recipes.Add(recipe);
			Debug.Log($"[QOL TORDETOR] [Potion] receita da {Display} no caldeirão");
		}

		[HarmonyPrefix,
			HarmonyPatch(typeof(Character), "UpdateMotion")]
		private static void Walk(Character __instance)
		{
			try
			{
				if (!Enabled || __instance == null)
					return;
				if (!WaterWalk.IsWalking(__instance))
					return;

				float liquid = __instance.GetLiquidLevel();
				var at = __instance.transform.position;
				// A level of -1000 or lower is treated as no liquid; more than 0.5 above the
				// surface is left alone. With the surface at 30, a y of 30.6 returns here.
				if (liquid < -1000f || at.y > liquid + 0.5f)
					return;
				// A character standing on ground no more than 0.2 below the surface, as on a
				// shore, keeps normal motion.
				if (__instance.IsOnGround() && at.y >= liquid - 0.2f)
					return;

				// Mantém o corpo na superfície: o estado de nado é reposto, a
				// altura é ajustada e a velocidade de queda é zerada.
				SwimTimer(__instance) = 1f;
				at.y = liquid + 0.05f;
				__instance.transform.position = at;

				var body = Body(__instance);
				if (body != null)
				{
					var velocity = body.linearVelocity;
					// Only downward speed is cleared, so an upward jump from the surface still
					// works.
					if (velocity.y < 0f)
						velocity.y = 0f;
					body.linearVelocity = velocity;
				}
				MaxAir(__instance) = at.y;
				LastGround(__instance) = 0f;
			}
			catch (Exception e)
			{
				Debug.LogWarning($"[QOL TORDETOR] falha ao andar sobre a água: {e.Message}");
			}
		}
	}

	/// <summary>
	/// A single static reference holds the marked character, so only the one updated most recently
	/// counts as walking.
	/// </summary>
	internal class WaterWalk : StatusEffect
	{
		private static Character? walker;
		private static float seen;

		/// <summary>
		/// The mark lapses 0.5 seconds after the last update, so walking stops shortly after the
		/// effect ends.
		/// </summary>
		internal static bool IsWalking(Character c) =>
			c != null && c == walker && Time.time - seen < 0.5f;

		public override void UpdateStatusEffect(float dt)
		{
			base.UpdateStatusEffect(dt);
			if (m_character == null)
				return;
			walker = m_character;
			seen = Time.time;
		}
	}
}
