/*
 * Helpers for battery charge kept as a list of cells, each with a charge in 0..1. Also handles
 * their network encoding: a ushort count followed by an id and a charge per cell.
 */
using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;
using UnityEngine;

namespace NewFirearms {
	public sealed class BatteryCell {
		public string id;
		public float charge;
	}

	internal static class BatteryCells {
		/// <summary>
		/// Copies skip null cells and cells with empty ids and clamp each charge, so a copy can be
		/// shorter than its input.
		/// </summary>
		internal static List<BatteryCell> Copy(IEnumerable<BatteryCell> cells) => cells == null ? new List<BatteryCell>() : cells
			.Where(cell => cell != null && !string.IsNullOrEmpty(cell.id))
			.Select(cell => new BatteryCell { id = cell.id, charge = Mathf.Clamp01(cell.charge) })
			.ToList();
		internal static float Charge(IList<BatteryCell> cells) => cells == null ? 0f : cells.Sum(cell => Mathf.Clamp01(cell.charge));
		/// <summary>
		/// Total charge over capacity, clamped; a capacity below 1 counts as 1, so a charge of 1.5
		/// with capacity 3 gives 0.5.
		/// </summary>
		internal static float Condition(IList<BatteryCell> cells, int capacity) =>
			Mathf.Clamp01(Charge(cells) / Mathf.Max(1, capacity));

		/// <summary>
		/// Drains cells in list order: cells at 0.3 and 0.5 drained by 0.6 end at 0 and 0.2.
		/// </summary>
		internal static void Drain(IList<BatteryCell> cells, float amount) {
			foreach (BatteryCell cell in cells) {
				float drain = Mathf.Min(cell.charge, amount);
				cell.charge = Mathf.Max(0f, cell.charge - drain);
				amount -= drain;
				if (amount <= 0f) break;
			}
		}
	}

	internal static class BatteryNetwork {
		internal static void Write(NetDataWriter writer, List<BatteryCell> cells) {
			writer.Put((ushort)(cells?.Count ?? 0));
			if (cells == null) return;
			foreach (BatteryCell cell in cells) {
				writer.Put(cell.id);
				writer.Put(cell.charge);
			}
		}

		internal static List<BatteryCell> Read(NetDataReader reader) {
			List<BatteryCell> cells = new List<BatteryCell>();
			reader.Get(out ushort count);
			for (int index = 0; index < count; index++) {
				reader.Get(out string id);
				reader.Get(out float charge);
				cells.Add(new BatteryCell { id = id, charge = charge });
			}
			// Dropping invalid entries here can leave fewer cells than the count read.
			return BatteryCells.Copy(cells);
		}
	}
}
