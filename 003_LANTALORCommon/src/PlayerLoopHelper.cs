/*
 * Inserts a custom update callback into Unity's current player loop beside a chosen existing
 * system, then installs the modified loop. The public method builds the new entry, and the root is
 * copied. The recursion then walks each non-empty subsystem list. At each level it first removes
 * any earlier entry of the same type, inserts beside the target type if present, and then descends
 * into the children.
 */
using System.Collections.Generic;
using UnityEngine.LowLevel;

namespace LANTALOR.Common
{
	public static class PlayerLoopHelper
	{
		public static void InsertPlayerLoopSystem<TPlayerLoop, TRelativeTo>(PlayerLoopSystem.UpdateFunction updateDelegate, bool before = false) where TRelativeTo : struct
		{
			var currentPlayerLoop = PlayerLoop.GetCurrentPlayerLoop();
			var newSystem = new PlayerLoopSystem
			{
				subSystemList = null,
				updateDelegate = updateDelegate,
				type = typeof(TPlayerLoop)
			};
			PlayerLoop.SetPlayerLoop(InsertPlayerLoopSystem<TRelativeTo>(currentPlayerLoop, newSystem, before));
		}

		private static PlayerLoopSystem InsertPlayerLoopSystem<TRelativeTo>(in PlayerLoopSystem loopSystem, in PlayerLoopSystem newSystem, bool before) where TRelativeTo : struct
		{
			var updatedLoopSystem = new PlayerLoopSystem
			{
				loopConditionFunction = loopSystem.loopConditionFunction,
				type = loopSystem.type,
				updateDelegate = loopSystem.updateDelegate,
				updateFunction = loopSystem.updateFunction
			};
			// Only the subsystem arrays are rebuilt and the root's own fields are carried over, so
			// the root itself is never matched against the target type.
			updatedLoopSystem.subSystemList = InsertPlayerLoopSystemRecursive<TRelativeTo>(loopSystem.subSystemList, newSystem, before);
			return updatedLoopSystem;
		}

		private static PlayerLoopSystem[] InsertPlayerLoopSystemRecursive<TRelativeTo>(PlayerLoopSystem[] subSystemList, in PlayerLoopSystem newSystem, bool before) where TRelativeTo : struct
		{
			if (subSystemList == null || subSystemList.Length == 0)
				return subSystemList;

			//try insertion first, then decent
			subSystemList = TryInsertPlayerLoopSystem<TRelativeTo>(subSystemList, newSystem, before);
			// Descent runs over the list after insertion, so the newly inserted entry is visited
			// too; its null subsystem list comes back unchanged.
			for (var i = 0; i < subSystemList.Length; ++i)
			{
				subSystemList[i].subSystemList = InsertPlayerLoopSystemRecursive<TRelativeTo>(subSystemList[i].subSystemList, newSystem, before);
			}

			return subSystemList;
		}

		private static PlayerLoopSystem[] TryInsertPlayerLoopSystem<TRelativeTo>(PlayerLoopSystem[] subSystemList, in PlayerLoopSystem newSystem, bool before) where TRelativeTo : struct
		{
			var indexOfRelativeTo = -1;
			var indexOfNewSystem = -1;
			for (var i = 0; i < subSystemList.Length; ++i)
			{
				if (subSystemList[i].type == typeof(TRelativeTo))
					indexOfRelativeTo = i;
				if (subSystemList[i].type == newSystem.type)
					indexOfNewSystem = i;
			}
			if (indexOfRelativeTo < 0 && indexOfNewSystem < 0)
				return subSystemList;

			var newSubSystemList = new List<PlayerLoopSystem>(subSystemList);

			// if the new system was already inserted, remove it for "updating"
			if (indexOfNewSystem >= 0)
			{
				// Copying the type into a local keeps the lambda from capturing the in parameter,
				// which C# does not allow.
				var newSystemType = newSystem.type;
				newSubSystemList.RemoveAll((pls) => { return pls.type == newSystemType; });
			}
			
			// if we found the "relative to" system, insert before or after it
			if (indexOfRelativeTo >= 0)
			{
				// The target is looked up again because removing the old entry may have shifted
				// it. For example, with the target at 3 and the old entry at 1, the target moves
				// to 2.
				indexOfRelativeTo = newSubSystemList.FindIndex(pls => pls.type == typeof(TRelativeTo));
				newSubSystemList.Insert(before ? indexOfRelativeTo : indexOfRelativeTo + 1, newSystem);
			}

			return newSubSystemList.ToArray();
		}
	}
}
