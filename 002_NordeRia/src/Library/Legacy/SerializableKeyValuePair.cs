/*
 * Generic key/value struct marked [Serializable], whose two properties are settable and can also
 * be filled through the constructor.
 */
using System;

namespace NordeRia.Library.Legacy
{
    [Serializable]
    public struct SerializableKeyValuePair<K, V>
    {
        public K Key { get; set; }
        public V Value { get; set; }
        public SerializableKeyValuePair(K key, V value)
        {
            Key=key;
            Value=value;
        }
    }
}
