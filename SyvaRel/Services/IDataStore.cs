/*
 * Generic asynchronous contract for adding, replacing, deleting and fetching items by a string id,
 * and for listing them all.
 */
namespace SyvaRel.Services;

public interface IDataStore<T>
{
    Task<bool> AddItemAsync(T item);
    Task<bool> UpdateItemAsync(T item);
    Task<bool> DeleteItemAsync(string id);
    Task<T> GetItemAsync(string id);
    Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
}
