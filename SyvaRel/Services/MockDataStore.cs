/*
 * Keeps Item objects in an in-memory list seeded with six entries, each with a fresh GUID id, and
 * serves every store operation from that list through already-completed tasks, so nothing outlives
 * the instance.
 */
using SyvaRel.Models;

namespace SyvaRel.Services;

public class MockDataStore : IDataStore<Item>
{
	readonly List<Item> items;

	public MockDataStore()
	{
		items = new List<Item>()
		{
			new () { Id = Guid.NewGuid ().ToString (), Text = "First item", Description="This is an item description." },
			new () { Id = Guid.NewGuid ().ToString (), Text = "Second item", Description="This is an item description." },
			new () { Id = Guid.NewGuid ().ToString (), Text = "Third item", Description="This is an item description." },
			new () { Id = Guid.NewGuid ().ToString (), Text = "Fourth item", Description="This is an item description." },
			new () { Id = Guid.NewGuid ().ToString (), Text = "Fifth item", Description="This is an item description." },
			new () { Id = Guid.NewGuid ().ToString (), Text = "Sixth item", Description="This is an item description." }
		};
	}

	public async Task<bool> AddItemAsync(Item item)
	{
		items.Add(item);

		return await Task.FromResult(true);
	}

	public async Task<bool> UpdateItemAsync(Item item)
	{
		// When no item has the id, oldItem is null, Remove finds nothing and the item is still
		// appended, so an update doubles as an add; a replaced item also moves to the end of the
		// list.
		var oldItem = items.Where((Item arg) => arg.Id == item.Id).FirstOrDefault();
		items.Remove(oldItem);
		items.Add(item);

		return await Task.FromResult(true);
	}

	public async Task<bool> DeleteItemAsync(string id)
	{
		// The result is true whether or not an item with this id existed.
		var oldItem = items.Where((Item arg) => arg.Id == id).FirstOrDefault();
		items.Remove(oldItem);

		return await Task.FromResult(true);
	}

	public async Task<Item> GetItemAsync(string id)
	{
		return await Task.FromResult(items.FirstOrDefault(s => s.Id == id));
	}

	public async Task<IEnumerable<Item>> GetItemsAsync(bool forceRefresh = false)
	{
		// Hands back the live list itself rather than a copy, and forceRefresh has no effect.
		return await Task.FromResult(items);
	}
}
