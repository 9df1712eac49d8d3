// Replacement for the Get.Common.Cache library, which no registry serves: a key-value cache kept in a LiteDB file.
using LiteDB;

namespace Get.Common.Cache
{
    public class DataBase
    {
        private readonly LiteDatabase _database;

        public DataBase(string path)
        {
            _database = new LiteDatabase(path);
        }

        public LiteDatabaseCollection<TKey, TValue> CreateNewCollection<TKey, TValue>(string name)
        {
            return new LiteDatabaseCollection<TKey, TValue>(_database.GetCollection<LiteDatabaseCollection<TKey, TValue>.Entry>(name));
        }
    }

    public class LiteDatabaseCollection<TKey, TValue>
    {
        public class Entry
        {
            public TKey Id { get; set; }
            public TValue Value { get; set; }
        }

        private readonly ILiteCollection<Entry> _collection;

        internal LiteDatabaseCollection(ILiteCollection<Entry> collection)
        {
            _collection = collection;
        }

        public bool TryGetById(TKey id, out TValue value)
        {
            var entry = _collection.FindById(BsonMapper.Global.Serialize(id));
            value = entry == null ? default(TValue) : entry.Value;
            return entry != null;
        }

        public bool Contains(TKey id)
        {
            return TryGetById(id, out _);
        }

        public bool Remove(TKey id)
        {
            return _collection.Delete(BsonMapper.Global.Serialize(id));
        }

        public void AddOrUpdate(TKey id, TValue value)
        {
            _collection.Upsert(new Entry { Id = id, Value = value });
        }
    }
}
