/*
 * Moves stack amounts between item lists as one batch. Every move is validated first. Then each
 * source item's count is reduced, and a new copy carrying the moved amount is added to the
 * destination. Every touched list is published afterwards. If any step throws, item counts and
 * list contents are restored from snapshots taken during validation, each list is republished, and
 * all errors are rethrown together.
 */
using System;
using System.Collections.Generic;

namespace ReliableCrafting;

internal static class TransferBatch
{
	internal static void Execute<T>(IList<Move<T>> moves, Func<T, int> count, Action<T, int> setCount, Action<IList<T>> publish) where T : class
	{
		var snapshots = new Dictionary<IList<T>, List<T>>();
		var oldCounts = new Dictionary<T, int>();
		var needed = new Dictionary<T, int>();
		var copies = new HashSet<T>();
		foreach (var move in moves)
		{
			// A plan is rejected if a copy is reused, already sits in its destination, or is the
			// same object as its item, or if source and destination are the same list.
			if (move.Amount <= 0 || move.Item is null || move.Copy is null || ReferenceEquals(move.Item, move.Copy) || ReferenceEquals(move.Source, move.Destination) || !move.Source.Contains(move.Item) || move.Destination.Contains(move.Copy) || !copies.Add(move.Copy)) throw new InvalidOperationException("Invalid transfer plan.");
			needed.TryGetValue(move.Item, out var amount);
			// Amounts for one item add up across moves, so two moves of 5 from a stack of 8 fail
			// the next check (10 > 8).
			amount = checked(amount + move.Amount);
			if (amount > count(move.Item)) throw new InvalidOperationException("Stock changed before transfer.");
			needed[move.Item] = amount;
			oldCounts[move.Item] = count(move.Item);
			if (!snapshots.ContainsKey(move.Source)) snapshots[move.Source] = new List<T>(move.Source);
			if (!snapshots.ContainsKey(move.Destination)) snapshots[move.Destination] = new List<T>(move.Destination);
		}
		try
		{
			foreach (var move in moves)
			{
				setCount(move.Item, count(move.Item) - move.Amount);
				// A source item emptied to zero is removed from its list, while its copy carries
				// only the moved amount.
				if (count(move.Item) == 0) move.Source.Remove(move.Item);
				setCount(move.Copy, move.Amount);
				move.Destination.Add(move.Copy);
			}
			foreach (var list in snapshots.Keys) publish(list);
		}
		catch (Exception error)
		{
			// Rebuilding each list from its snapshot drops added copies and puts removed items
			// back in their old order.
			foreach (var pair in oldCounts) setCount(pair.Key, pair.Value);
			foreach (var pair in snapshots)
			{
				pair.Key.Clear();
				foreach (var item in pair.Value) pair.Key.Add(item);
			}
			var failures = new List<Exception> { error };
			foreach (var list in snapshots.Keys)
			{
				try { publish(list); } catch (Exception failure) { failures.Add(failure); }
			}
			throw new AggregateException("Transfer failed; original inventory references restored. Inspect inner errors for persistence failures.", failures);
		}
	}
}
