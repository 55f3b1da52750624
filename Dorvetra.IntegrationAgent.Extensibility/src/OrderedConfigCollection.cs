/*
 * A list of config items keyed by Id.
 */
using System.Collections.ObjectModel;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    /// <summary>
    /// KeyedCollection rejects a second item with an Id that is already present. Nothing in this
    /// class sorts items by Order.
    /// </summary>
    public class OrderedConfigCollection<T> : KeyedCollection<string, T> where T : IOrderedConfigItem
    {
        #region Base Class

        protected override string GetKeyForItem(T item)
        {
            // If an item's Id changes after it is added, the lookup key does not change with it.
            return item.Id;
        }

        #endregion
    }
}
