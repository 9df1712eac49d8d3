/*
 * Holds a persistent map, opened on first use in the plugin's data storage directory, from order
 * id to the operation reference of a payment whose outcome is still unknown.
 */
using System;
using Get.Common.Cache;
using Resto.Front.Api;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    public class InvalidOrderCache
    {
        static InvalidOrderCache()
        {
            _cache = new DataBase(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "InvalidOrderCache.db"));
            Items = _cache.CreateNewCollection<Guid, string>("InventoryCache");          
        }

        private static readonly DataBase _cache;
        public static LiteDatabaseCollection<Guid, string> Items
        {
            get;
            private set;
        }
    }
}
