/*
 * Harmony patches that change game behaviour for pawns carrying the dryad genes. Xenogerm
 * absorption and quest reimplant menu entries are swapped for a disabled rejection entry when a
 * seed-locked carrier is involved. Blood and blood smears become sap filth, either where the pawn
 * drops them directly or, in FilthMaker.TryMakeFilth prefixes, by finding the pawn from the
 * filth's source label or cell. Corpses that a seed anchor hediff still holds skip rot ticks and
 * show a suspended rot state. While an anchor asks for it, funeral obligations are blocked and the
 * death letter is rebuilt without funeral precept text; NotifyRevivalNoLongerEligibleForFuneral
 * adds the funeral once the revival is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;
using RimWorld.Planet;

namespace DryadXenotypeRework
{
	/// <summary>
	/// Prefix on the xenogerm absorption menu provider; when it applies, the original method is
	/// skipped and the prefix supplies the menu option itself.
	/// </summary>
	[HarmonyPatch(typeof(FloatMenuOptionProvider_Xenogerm), "GetSingleOptionFor")]
	internal static class DryadXenogermFloatMenuProviderPatch
	{
		[HarmonyPrefix]
		private static bool PreventDryadXenogermFloatMenu(Pawn clickedPawn, FloatMenuContext context, ref FloatMenuOption __result)
		{
			// Either side being a seed-locked carrier blocks the option, whether the carrier is
			// the pawn clicked on or the selected pawn.
			if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(clickedPawn) && !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(context.FirstSelectedPawn))
			{
				return true;
			}
			// A FloatMenuOption with a null action is shown disabled, so the player sees the
			// reason but cannot choose it.
			__result = new FloatMenuOption($"{"CannotAbsorbXenogerm".Translate(clickedPawn.Named("PAWN"))}: {DryadBiotechRestrictions.DryadXenogermUseRejection()}", null);
			return false;
		}
	}

	[HarmonyPatch(typeof(LordToil_ReimplantXenogerm), "ExtraFloatMenuOptions")]
	internal static class DryadXenogermLordFloatMenuPatch
	{
		[HarmonyPrefix]
		private static bool PreventDryadQuestReimplantOptions(LordToil_ReimplantXenogerm __instance, Pawn requester, Pawn current, ref IEnumerable<FloatMenuOption> __result)
		{
			// Only the lord's own reimplant target is handled, and both pawns need gene trackers;
			// in every other case the original options are built as usual.
			if (__instance.Data.target != requester || requester.genes == null || current.genes == null)
			{
				return true;
			}
			if (!DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(requester) && !DryadBiotechRestrictions.PawnIsSeedLockedDryadCarrier(current))
			{
				return true;
			}
			// Replaces the whole option list with a single disabled entry, built lazily by the
			// iterator below.
			__result = DryadQuestReimplantRejection(requester);
			return false;
		}

		private static IEnumerable<FloatMenuOption> DryadQuestReimplantRejection(Pawn requester)
		{
			yield return new FloatMenuOption($"{"AcceptXenogerm".Translate(requester)}: {DryadBiotechRestrictions.DryadXenogermUseRejection()}", null);
		}
	}

	/// <summary>
	/// Picks sap filth defs for sap pawns and, when filth is made elsewhere with only a label or a
	/// cell to go on, tries to work out whether the bleeding pawn has sap.
	/// </summary>
	internal static class DryadBloodUtility
	{
		/// <summary>
		/// Radius in cells of the ring searched around the filth cell when no label match is found
		/// on the cell itself.
		/// </summary>
		private const float SourceLabelLocalSearchRadius = 4.9f;

		private enum BloodKind
		{
			Pool,
			Smear
		}

		/// <summary>
		/// True only when the sap gene is present and Active; a null pawn or a pawn with no gene
		/// tracker gives false.
		/// </summary>
		internal static bool HasSapBlood(Pawn pawn)
		{
			if (pawn?.genes == null)
			{
				return false;
			}
			Gene gene = pawn.genes.GetGene(DryadXenotypeReworkDefOf.DXR_SapBlood);
			return gene != null && gene.Active;
		}

		/// <summary>
		/// Fallback order: sap filth if the pawn has sap and the def is loaded, then the mutant
		/// def's blood, then the race's blood.
		/// </summary>
		internal static ThingDef BloodDefFor(Pawn pawn)
		{
			if (HasSapBlood(pawn) && DryadXenotypeReworkDefOf.DXR_Filth_DryadSap != null)
			{
				return DryadXenotypeReworkDefOf.DXR_Filth_DryadSap;
			}
			if (!pawn.IsMutant)
			{
				return pawn.RaceProps.BloodDef;
			}
			return pawn.mutant.Def.bloodDef ?? pawn.RaceProps.BloodDef;
		}

		internal static ThingDef BloodSmearDefFor(Pawn pawn)
		{
			if (HasSapBlood(pawn) && DryadXenotypeReworkDefOf.DXR_Filth_DryadSapSmear != null)
			{
				return DryadXenotypeReworkDefOf.DXR_Filth_DryadSapSmear;
			}
			if (!pawn.IsMutant)
			{
				return pawn.RaceProps.BloodSmearDef;
			}
			return pawn.mutant.Def.bloodSmearDef ?? pawn.RaceProps.BloodSmearDef;
		}

		/// <summary>
		/// Only the vanilla blood and blood smear defs are redirected, compared by reference; any
		/// other filth def and any null map leave filthDef unchanged.
		/// </summary>
		internal static void RedirectSapBloodFilth(ref ThingDef filthDef, IntVec3 cell, Map map, string source = null)
		{
			if (map != null)
			{
				if (filthDef == ThingDefOf.Filth_Blood)
				{
					TryUseSapBlood(ref filthDef, cell, map, source, BloodKind.Pool);
				}
				else if (filthDef == ThingDefOf.Filth_BloodSmear)
				{
					TryUseSapBlood(ref filthDef, cell, map, source, BloodKind.Smear);
				}
			}
		}

		/// <summary>
		/// Tries each source label in order and stops at the first one that changes the def. A null
		/// list falls back to the cell-only check, while an empty list leaves the def unchanged.
		/// </summary>
		internal static void RedirectSapBloodFilth(ref ThingDef filthDef, IntVec3 cell, Map map, IEnumerable<string> sources)
		{
			if (sources == null)
			{
				RedirectSapBloodFilth(ref filthDef, cell, map);
				return;
			}
			foreach (string source in sources)
			{
				ThingDef previousFilthDef = filthDef;
				RedirectSapBloodFilth(ref filthDef, cell, map, source);
				if (filthDef != previousFilthDef)
				{
					break;
				}
			}
		}

		private static void TryUseSapBlood(ref ThingDef filthDef, IntVec3 cell, Map map, string source, BloodKind bloodKind)
		{
			if (TryResolveSapBloodSource(cell, map, source))
			{
				// The sap def is applied only if it is loaded; otherwise the vanilla blood def
				// stays.
				ThingDef sapDef = bloodKind == BloodKind.Smear ? DryadXenotypeReworkDefOf.DXR_Filth_DryadSapSmear : DryadXenotypeReworkDefOf.DXR_Filth_DryadSap;
				if (sapDef != null)
				{
					filthDef = sapDef;
				}
			}
		}

		/// <summary>
		/// A non-empty label means a label search; without one, any sap carrier standing or lying
		/// on the cell decides.
		/// </summary>
		private static bool TryResolveSapBloodSource(IntVec3 cell, Map map, string source)
		{
			if (!source.NullOrEmpty())
			{
				return TryResolveSapBloodSourceByLabel(cell, map, source);
			}
			return TryFindSapBloodCarrierOnCell(cell, map);
		}

		/// <summary>
		/// Three tiers are tried in turn: the cell, the ring around it, then the whole map and the
		/// world. The first tier that finds any match decides, even an ambiguous one. For example,
		/// two pawns with the same label on the cell give matches = 2, so this tier answers false
		/// and the nearby and global searches never run.
		/// </summary>
		private static bool TryResolveSapBloodSourceByLabel(IntVec3 cell, Map map, string source)
		{
			if (TryResolveSapBloodSourceByLabelOnCell(cell, map, source, out var shouldUseSapBlood))
			{
				return shouldUseSapBlood;
			}
			if (TryResolveSapBloodSourceByLabelNearby(cell, map, source, out shouldUseSapBlood))
			{
				return shouldUseSapBlood;
			}
			return TryResolveSapBloodSourceByLabelGlobally(map, source);
		}

		/// <summary>
		/// The return value says whether this tier found any match; the out value is true only for
		/// exactly one match that has sap.
		/// </summary>
		private static bool TryResolveSapBloodSourceByLabelOnCell(IntVec3 cell, Map map, string source, out bool shouldUseSapBlood)
		{
			int matches = 0;
			Pawn match = null;
			CountLabelMatchesOnCell(cell, map, source, ref match, ref matches);
			shouldUseSapBlood = matches == 1 && HasSapBlood(match);
			return matches > 0;
		}

		private static bool TryResolveSapBloodSourceByLabelNearby(IntVec3 cell, Map map, string source, out bool shouldUseSapBlood)
		{
			int matches = 0;
			Pawn match = null;
			// useCenter is false because the centre cell was already checked by the cell tier.
			foreach (IntVec3 nearbyCell in GenRadial.RadialCellsAround(cell, SourceLabelLocalSearchRadius, useCenter: false))
			{
				CountLabelMatchesOnCell(nearbyCell, map, source, ref match, ref matches);
			}
			shouldUseSapBlood = matches == 1 && HasSapBlood(match);
			return matches > 0;
		}

		/// <summary>
		/// Spawned pawns and the pawns inside corpses on the map are counted together. World pawns
		/// are searched only when the map has no match, and only a single sap-blooded match counts.
		/// </summary>
		private static bool TryResolveSapBloodSourceByLabelGlobally(Map map, string source)
		{
			Pawn match = null;
			int matches = 0;
			IReadOnlyList<Pawn> spawnedPawns = map.mapPawns?.AllPawnsSpawned;
			if (spawnedPawns != null)
			{
				foreach (Pawn spawnedPawn in spawnedPawns)
				{
					CountLabelMatch(spawnedPawn, source, ref match, ref matches);
				}
			}
			List<Thing> corpses = map.listerThings?.ThingsInGroup(ThingRequestGroup.Corpse);
			if (corpses != null)
			{
				foreach (Thing thing in corpses)
				{
					Corpse corpse = thing as Corpse;
					CountLabelMatch(corpse?.InnerPawn, source, ref match, ref matches);
				}
			}
			if (matches == 0)
			{
				List<Pawn> worldPawns = Find.WorldPawns?.AllPawnsAliveOrDead;
				if (worldPawns != null)
				{
					foreach (Pawn worldPawn in worldPawns)
					{
						CountLabelMatch(worldPawn, source, ref match, ref matches);
					}
				}
			}
			return matches == 1 && HasSapBlood(match);
		}

		/// <summary>
		/// Counts both living pawns and the pawns inside corpses. Out-of-bounds cells, which can
		/// come up in the radial ring near the map edge, are skipped.
		/// </summary>
		private static void CountLabelMatchesOnCell(IntVec3 cell, Map map, string source, ref Pawn match, ref int matches)
		{
			if (!cell.InBounds(map))
			{
				return;
			}
			List<Thing> thingList = cell.GetThingList(map);
			for (int i = 0; i < thingList.Count; i++)
			{
				Pawn pawn;
				if (!(thingList[i] is Pawn livePawn))
				{
					if (!(thingList[i] is Corpse corpse))
					{
						continue;
					}
					pawn = corpse.InnerPawn;
					if (pawn == null)
					{
						continue;
					}
				}
				else
				{
					pawn = livePawn;
				}
				CountLabelMatch(pawn, source, ref match, ref matches);
			}
		}

		/// <summary>
		/// Keeps the last matching pawn; it is only used by callers when the count ends at exactly
		/// one.
		/// </summary>
		private static void CountLabelMatch(Pawn pawn, string source, ref Pawn match, ref int matches)
		{
			if (pawn != null && SourceLabelMatches(pawn, source))
			{
				match = pawn;
				matches++;
			}
		}

		/// <summary>
		/// Unlike the label tiers, any sap carrier on the cell is enough here, even if other pawns
		/// share the cell.
		/// </summary>
		private static bool TryFindSapBloodCarrierOnCell(IntVec3 cell, Map map)
		{
			if (!cell.InBounds(map))
			{
				return false;
			}
			List<Thing> thingList = cell.GetThingList(map);
			for (int i = 0; i < thingList.Count; i++)
			{
				Pawn pawn;
				if (!(thingList[i] is Pawn livePawn))
				{
					if (!(thingList[i] is Corpse corpse))
					{
						continue;
					}
					pawn = corpse.InnerPawn;
					if (pawn == null)
					{
						continue;
					}
				}
				else
				{
					pawn = livePawn;
				}
				if (HasSapBlood(pawn))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A case-insensitive match against any of four label forms of the pawn counts as a hit.
		/// </summary>
		private static bool SourceLabelMatches(Pawn pawn, string source)
		{
			if (!string.Equals(source, pawn.LabelIndefinite(), StringComparison.OrdinalIgnoreCase) && !string.Equals(source, pawn.LabelShort, StringComparison.OrdinalIgnoreCase) && !string.Equals(source, pawn.LabelShortCap, StringComparison.OrdinalIgnoreCase))
			{
				return string.Equals(source, pawn.LabelNoCount, StringComparison.OrdinalIgnoreCase);
			}
			return true;
		}
	}

	/// <summary>
	/// For sap pawns the vanilla blood drop is skipped. One sap filth is dropped at the held
	/// position, but only when the pawn is spawned or carried and some holder is spawned on a map.
	/// </summary>
	[HarmonyPatch(typeof(Pawn_HealthTracker), "DropBloodFilth")]
	internal static class DryadDropBloodFilthPatch
	{
		[HarmonyPrefix]
		private static bool DropSapBloodInstead(Pawn ___pawn)
		{
			if (!DryadBloodUtility.HasSapBlood(___pawn))
			{
				return true;
			}
			if ((___pawn.Spawned || ___pawn.ParentHolder is Pawn_CarryTracker) && ___pawn.SpawnedOrAnyParentSpawned)
			{
				ThingDef bloodDef = DryadBloodUtility.BloodDefFor(___pawn);
				if (bloodDef != null)
				{
					// The def passed here is already sap, not vanilla blood, so the TryMakeFilth
					// prefixes below leave it as it is.
					FilthMaker.TryMakeFilth(___pawn.PositionHeld, ___pawn.MapHeld, bloodDef, ___pawn.LabelIndefinite(), 1, FilthSourceFlags.None);
				}
			}
			return false;
		}
	}

	[HarmonyPatch(typeof(Pawn_HealthTracker), "DropBloodSmear")]
	internal static class DryadDropBloodSmearPatch
	{
		[HarmonyPrefix]
		private static bool DropSapSmearInstead(Pawn ___pawn, ref Vector3? ___lastSmearDropPos)
		{
			if (!DryadBloodUtility.HasSapBlood(___pawn))
			{
				return true;
			}
			ThingDef smearDef = DryadBloodUtility.BloodSmearDefFor(___pawn);
			if (smearDef == null)
			{
				// The last drop position still moves forward even when nothing is dropped, so the
				// next smear's angle is measured from here.
				___lastSmearDropPos = ___pawn.DrawPos;
				return false;
			}
			FilthMaker.TryMakeFilth(___pawn.PositionHeld, ___pawn.MapHeld, smearDef, out var resultFilth, ___pawn.LabelIndefinite(), FilthSourceFlags.None);
			if (resultFilth != null)
			{
				// The angle points from the previous drop to the current draw position; on the
				// first smear there is no previous drop, so the pather's last move direction is
				// used.
				float angle = ___lastSmearDropPos.HasValue ? (___lastSmearDropPos.Value - ___pawn.DrawPos).AngleFlat() : ___pawn.pather.lastMoveDirection;
				resultFilth.SetOverrideDrawPositionAndRotation(___pawn.DrawPos.WithY(smearDef.Altitude), angle);
				___lastSmearDropPos = ___pawn.DrawPos;
			}
			return false;
		}
	}

	/// <summary>
	/// The prefixes on the TryMakeFilth overloads rewrite filthDef by ref before the original runs,
	/// so sap pawns bleeding through other game code also leave sap.
	/// </summary>
	[HarmonyPatch(typeof(FilthMaker), "TryMakeFilth", new Type[]
	{
		typeof(IntVec3),
		typeof(Map),
		typeof(ThingDef),
		typeof(string),
		typeof(int),
		typeof(FilthSourceFlags)
	})]
	internal static class DryadSourceBloodFilthPatch
	{
		[HarmonyPrefix]
		private static void RedirectSapBlood(IntVec3 c, Map map, ref ThingDef filthDef, string source)
		{
			DryadBloodUtility.RedirectSapBloodFilth(ref filthDef, c, map, source);
		}
	}

	[HarmonyPatch(typeof(FilthMaker), "TryMakeFilth", new Type[]
	{
		typeof(IntVec3),
		typeof(Map),
		typeof(ThingDef),
		typeof(IEnumerable<string>),
		typeof(FilthSourceFlags)
	})]
	internal static class DryadSourceListBloodFilthPatch
	{
		[HarmonyPrefix]
		private static void RedirectSapBlood(IntVec3 c, Map map, ref ThingDef filthDef, IEnumerable<string> sources)
		{
			DryadBloodUtility.RedirectSapBloodFilth(ref filthDef, c, map, sources);
		}
	}

	[HarmonyPatch(typeof(FilthMaker), "TryMakeFilth", new Type[]
	{
		typeof(IntVec3),
		typeof(Map),
		typeof(ThingDef),
		typeof(int),
		typeof(FilthSourceFlags),
		typeof(bool)
	})]
	internal static class DryadCellBloodFilthPatch
	{
		[HarmonyPrefix]
		private static void RedirectSapBlood(IntVec3 c, Map map, ref ThingDef filthDef)
		{
			DryadBloodUtility.RedirectSapBloodFilth(ref filthDef, c, map);
		}
	}

	/// <summary>
	/// The overload with an out Filth parameter is picked in TargetMethod, where MakeByRefType
	/// matches the by-ref parameter type.
	/// </summary>
	[HarmonyPatch]
	internal static class DryadOutSourceBloodFilthPatch
	{
		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(typeof(FilthMaker), "TryMakeFilth", new Type[]
			{
				typeof(IntVec3),
				typeof(Map),
				typeof(ThingDef),
				typeof(Filth).MakeByRefType(),
				typeof(string),
				typeof(FilthSourceFlags),
				typeof(bool)
			});
		}

		[HarmonyPrefix]
		private static void RedirectSapBlood(IntVec3 c, Map map, ref ThingDef filthDef, string source)
		{
			DryadBloodUtility.RedirectSapBloodFilth(ref filthDef, c, map, source);
		}
	}

	[HarmonyPatch]
	internal static class DryadOutCellBloodFilthPatch
	{
		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(typeof(FilthMaker), "TryMakeFilth", new Type[]
			{
				typeof(IntVec3),
				typeof(Map),
				typeof(ThingDef),
				typeof(Filth).MakeByRefType(),
				typeof(int),
				typeof(FilthSourceFlags),
				typeof(bool)
			});
		}

		[HarmonyPrefix]
		private static void RedirectSapBlood(IntVec3 c, Map map, ref ThingDef filthDef)
		{
			DryadBloodUtility.RedirectSapBloodFilth(ref filthDef, c, map);
		}
	}

	/// <summary>
	/// A corpse counts as suspended if any hediff is a seed anchor that asks to stay registered, or
	/// is the dormant seed while the inner pawn is dead and registered with DryadRevivalManager.
	/// </summary>
	internal static class DryadCorpseSuspensionUtility
	{
		internal static bool IsSuspendedForRevival(Thing thing)
		{
			if (!(thing is Corpse corpse) || corpse.Destroyed)
			{
				return false;
			}
			Pawn innerPawn = corpse.InnerPawn;
			List<Hediff> hediffs = innerPawn?.health?.hediffSet?.hediffs;
			if (hediffs == null)
			{
				return false;
			}
			for (int i = 0; i < hediffs.Count; i++)
			{
				if (hediffs[i] is IDryadSeedAnchor anchor && anchor.ShouldRemainRegistered)
				{
					return true;
				}
				if (hediffs[i]?.def == DryadXenotypeReworkDefOf.DXR_DryadDormantSeed && innerPawn?.Dead == true && DryadRevivalManager.IsRegistered(innerPawn))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Returning false skips the rot tick, so rot progress does not advance while the corpse is
	/// suspended.
	/// </summary>
	[HarmonyPatch(typeof(CompRottable), "CompTickRare")]
	internal static class CompRottable_CompTickRare_DryadSuspendedCorpsePatch
	{
		private static bool Prefix(CompRottable __instance)
		{
			return !DryadCorpseSuspensionUtility.IsSuspendedForRevival(__instance.parent);
		}
	}

	[HarmonyPatch(typeof(CompRottable), "CompTickInterval")]
	internal static class CompRottable_CompTickInterval_DryadSuspendedCorpsePatch
	{
		private static bool Prefix(CompRottable __instance)
		{
			return !DryadCorpseSuspensionUtility.IsSuspendedForRevival(__instance.parent);
		}
	}

	[HarmonyPatch(typeof(CompRottable), "CompInspectStringExtra")]
	internal static class CompRottable_CompInspectStringExtra_DryadSuspendedCorpsePatch
	{
		/// <summary>
		/// Replaces the rot status line on the inspect pane with the suspended text.
		/// </summary>
		private static bool Prefix(CompRottable __instance, ref string __result)
		{
			if (!DryadCorpseSuspensionUtility.IsSuspendedForRevival(__instance.parent))
			{
				return true;
			}
			__result = "DXR_RotStateSuspended".Translate();
			return false;
		}
	}

	internal static class DryadFuneralObligationUtility
	{
		/// <summary>
		/// Funeral obligations are blocked while the named pawn awaits revival. Otherwise one is
		/// blocked only when the same ritual already has an active or completed obligation for that
		/// pawn, so duplicates are refused even outside revival.
		/// </summary>
		internal static bool ShouldSuppressFuneralObligation(Precept_Ritual ritual, RitualObligation obligation)
		{
			if (!IsFuneralRitual(ritual) || !TryGetObligationPawn(obligation, out var pawn) || pawn == null)
			{
				return false;
			}
			if (!IsPawnAwaitingRevival(pawn))
			{
				return HasObligationFor(ritual, pawn);
			}
			return true;
		}

		internal static bool ShouldSuppressDeathLetterFuneralText(Pawn pawn)
		{
			return IsPawnAwaitingRevival(pawn);
		}

		/// <summary>
		/// Called when a revival will not happen. A destroyed body gets the no-corpse funeral.
		/// Otherwise an intact corpse gets the standard funeral, and a missing or destroyed corpse
		/// gets the no-corpse one.
		/// </summary>
		internal static void NotifyRevivalNoLongerEligibleForFuneral(Pawn pawn, DryadRevivalCancelReason reason)
		{
			if (!ModsConfig.IdeologyActive || Current.ProgramState != ProgramState.Playing || pawn == null)
			{
				return;
			}
			if (reason == DryadRevivalCancelReason.BodyDestroyed)
			{
				TryAddNoCorpseFuneral(pawn);
				return;
			}
			Corpse corpse = pawn.Corpse;
			if (corpse != null && !corpse.Destroyed)
			{
				TryAddStandardFuneral(pawn);
			}
			else
			{
				TryAddNoCorpseFuneral(pawn);
			}
		}

		/// <summary>
		/// A pawn awaits revival if any of its seed anchor hediffs asks for funerals to wait until
		/// it is resolved.
		/// </summary>
		private static bool IsPawnAwaitingRevival(Pawn pawn)
		{
			List<Hediff> hediffs = pawn?.health?.hediffSet?.hediffs;
			if (hediffs == null)
			{
				return false;
			}
			for (int i = 0; i < hediffs.Count; i++)
			{
				if (hediffs[i] is IDryadSeedAnchor anchor && anchor.ShouldSuppressFuneralUntilResolved)
				{
					return true;
				}
			}
			return false;
		}

		private static void TryAddStandardFuneral(Pawn pawn)
		{
			Precept_Ritual funeral = pawn.Ideo?.GetPrecept(PreceptDefOf.Funeral) as Precept_Ritual;
			// The funeral is added only when the ideo's precept exists and the player's faction
			// holds that ideo. The pawn must be from the player's home faction or a slave, be a
			// free colonist, not be kidnapped and not already have an obligation.
			if (funeral == null || !Faction.OfPlayer.ideos.Has(funeral.ideo) || (pawn.HomeFaction != Faction.OfPlayer && !pawn.IsSlave) || !pawn.IsFreeColonist || KidnapUtility.IsKidnapped(pawn) || HasObligationFor(funeral, pawn))
			{
				return;
			}
			// This goes through the AddObligation prefix above, so it is still blocked if an
			// anchor asks for suppression. Slaves get the obligation without a letter.
			funeral.AddObligation(new RitualObligation(funeral, pawn, true)
			{
				sendLetter = !pawn.IsSlave
			});
		}

		private static void TryAddNoCorpseFuneral(Pawn pawn)
		{
			Precept_Ritual noCorpseFuneral = pawn.Ideo?.GetPrecept(PreceptDefOf.FuneralNoCorpse) as Precept_Ritual;
			if (noCorpseFuneral == null || !Faction.OfPlayer.ideos.Has(noCorpseFuneral.ideo) || pawn.HomeFaction != Faction.OfPlayer || !pawn.IsFreeNonSlaveColonist || KidnapUtility.IsKidnapped(pawn) || (ModsConfig.AnomalyActive && (pawn.IsCreepJoiner || pawn.IsSubhuman || pawn.health.hediffSet.HasHediff(HediffDefOf.ShamblerCorpse))) || HasObligationFor(noCorpseFuneral, pawn))
			{
				return;
			}
			// Skipped if the standard funeral already has an obligation for this pawn, so the pawn
			// never gets both kinds.
			if (!HasObligationFor(pawn.Ideo?.GetPrecept(PreceptDefOf.Funeral) as Precept_Ritual, pawn))
			{
				noCorpseFuneral.AddObligation(new RitualObligation(noCorpseFuneral, pawn, true));
			}
		}

		private static bool IsFuneralRitual(Precept_Ritual ritual)
		{
			return IsFuneralPreceptDef(ritual?.def);
		}

		internal static bool IsFuneralPreceptDef(PreceptDef def)
		{
			// Matches by def reference or by defName.
			if (def != PreceptDefOf.Funeral && def != PreceptDefOf.FuneralNoCorpse && !(def?.defName == "Funeral"))
			{
				return def?.defName == "FuneralNoCorpse";
			}
			return true;
		}

		/// <summary>
		/// Both active and completed obligations count. A null ritual yields null lists, so the
		/// answer is false.
		/// </summary>
		private static bool HasObligationFor(Precept_Ritual ritual, Pawn pawn)
		{
			if (!HasObligationFor(ritual?.activeObligations, pawn))
			{
				return HasObligationFor(ritual?.completedObligations, pawn);
			}
			return true;
		}

		private static bool HasObligationFor(List<RitualObligation> obligations, Pawn pawn)
		{
			if (obligations == null)
			{
				return false;
			}
			for (int i = 0; i < obligations.Count; i++)
			{
				if (TryGetObligationPawn(obligations[i], out var obligationPawn) && obligationPawn == pawn)
				{
					return true;
				}
			}
			return false;
		}

		private static bool TryGetObligationPawn(RitualObligation obligation, out Pawn pawn)
		{
			// The first of the three targets that is a pawn, or a corpse with an inner pawn, names
			// the obligation's pawn.
			pawn = PawnFromTarget(obligation.targetA) ?? PawnFromTarget(obligation.targetB) ?? PawnFromTarget(obligation.targetC);
			return pawn != null;
		}

		private static Pawn PawnFromTarget(TargetInfo target)
		{
			return target.Thing switch
			{
				Pawn pawn => pawn,
				Corpse corpse => corpse.InnerPawn,
				_ => null
			};
		}
	}

	[HarmonyPatch(typeof(Precept_Ritual), "AddObligation")]
	internal static class Precept_Ritual_AddObligation_DryadPendingFuneralPatch
	{
		private static bool Prefix(Precept_Ritual __instance, RitualObligation obligation)
		{
			// Returning false cancels adding the obligation.
			return !DryadFuneralObligationUtility.ShouldSuppressFuneralObligation(__instance, obligation);
		}
	}

	[HarmonyPatch(typeof(Pawn_HealthTracker), "NotifyPlayerOfKilled")]
	internal static class Pawn_HealthTracker_NotifyPlayerOfKilled_DryadPendingFuneralTextPatch
	{
		/// <summary>
		/// Reads the tracker's private pawn field through a cached field reference.
		/// </summary>
		private static readonly AccessTools.FieldRef<Pawn_HealthTracker, Pawn> PawnRef = AccessTools.FieldRefAccess<Pawn_HealthTracker, Pawn>("pawn");

		/// <summary>
		/// When the pawn awaits revival, the vanilla death notice is replaced with one built here;
		/// every other death uses the original.
		/// </summary>
		private static bool Prefix(Pawn_HealthTracker __instance, DamageInfo? dinfo, Hediff hediff, Caravan caravan)
		{
			Pawn pawn = PawnRef(__instance);
			if (!DryadFuneralObligationUtility.ShouldSuppressDeathLetterFuneralText(pawn))
			{
				return true;
			}
			NotifyPlayerOfKilledWithoutPendingFuneralPrompt(pawn, dinfo, hediff, caravan);
			return false;
		}

		private static void NotifyPlayerOfKilledWithoutPendingFuneralPrompt(Pawn pawn, DamageInfo? dinfo, Hediff hediff, Caravan caravan)
		{
			// Builds the death text and appends a note if the pawn was lent to a faction through a
			// quest; that quest is then linked to the letter.
			TaggedString letterText = HealthUtility.GetDiedLetterText(pawn, dinfo, hediff);
			Quest quest = null;
			if (pawn.IsBorrowedByAnyFaction())
			{
				foreach (QuestPart_LendColonistsToFaction lendPart in QuestUtility.GetAllQuestPartsOfType<QuestPart_LendColonistsToFaction>())
				{
					if (lendPart.LentColonistsListForReading.Contains(pawn))
					{
						letterText += "\n\n" + "LentColonistDied".Translate(pawn.Named("PAWN"), lendPart.lendColonistsToFaction.Named("FACTION"));
						quest = lendPart.quest;
						break;
					}
				}
			}
			letterText = letterText.AdjustedFor(pawn);
			// Player pawns get a death letter. Anyone else only gets a pawn-death message.
			if (pawn.Faction == Faction.OfPlayer)
			{
				TaggedString letterLabel = "Death".Translate() + ": " + pawn.LabelShortCap;
				if (caravan != null)
				{
					Messages.Message("MessageCaravanDeathCorpseAddedToInventory".Translate(pawn.Named("PAWN")), caravan, MessageTypeDefOf.PawnDeath);
				}
				Hediff_DeathRefusal deathRefusal = pawn.health.hediffSet.GetFirstHediff<Hediff_DeathRefusal>();
				// Ideo precept text is added only when there is no death refusal hediff; in that
				// case the self-resurrect line is added instead.
				if (pawn.Ideo != null && deathRefusal == null)
				{
					foreach (Precept precept in pawn.Ideo.PreceptsListForReading)
					{
						// Funeral precepts are skipped, so the letter does not prompt for a
						// funeral that is still on hold.
						if (!DryadFuneralObligationUtility.IsFuneralPreceptDef(precept.def) && !string.IsNullOrWhiteSpace(precept.def.extraTextPawnDeathLetter))
						{
							letterText += "\n\n" + precept.def.extraTextPawnDeathLetter.Formatted(pawn.Named("PAWN"));
						}
					}
				}
				if (deathRefusal != null)
				{
					letterText += "\n\n" + "SelfResurrectText".Translate(pawn.Named("PAWN"));
				}
				// Named animals get their kind label appended to the letter title.
				if (pawn.Name != null && !pawn.Name.Numerical && pawn.RaceProps.Animal)
				{
					letterLabel += " (" + pawn.KindLabel + ")";
				}
				pawn.relations?.CheckAppendBondedAnimalDiedInfo(ref letterText, ref letterLabel);
				Find.LetterStack.ReceiveLetter(letterLabel, letterText, LetterDefOf.Death, pawn, null, quest);
			}
			else
			{
				Messages.Message(letterText, pawn, MessageTypeDefOf.PawnDeath);
			}
		}
	}
}
