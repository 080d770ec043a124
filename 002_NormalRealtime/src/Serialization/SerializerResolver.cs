/*
 * Maps each value type to one serializer instance in a static dictionary and returns it by generic
 * type. The static constructor fills the dictionary from the array, primitive and Unity
 * registrations before any Register or Resolve call runs, so those built-in types are always
 * present.
 */
using System;
using System.Collections.Generic;

namespace Normal.Realtime.Serialization
{
    /// <summary>
    /// Serializer factory
    /// </summary>
    public static class SerializerResolver
    {
        private static readonly Dictionary<Type, ISerializer> __serializers;

        static SerializerResolver()
        {
            __serializers = new Dictionary<Type, ISerializer>();
            
            ArraySerializers.Register();
            PrimitiveSerializers.Register();
            UnityEngineSerializers.Register();
        }

        public static void Register<TStruct, TSerializer>() where TSerializer : ISerializer<TStruct>, new()
        {
            var type = typeof(TStruct);

            // A duplicate registration throws rather than replacing the existing serializer, so
            // registering string or int again fails.
            if (__serializers.ContainsKey(type))
            {
                throw new ArgumentException($"There is already a serializer registered for {type.FullName}");
            }

            __serializers.Add(type, new TSerializer());
        }
        
        public static ISerializer<TStruct> Resolve<TStruct>()
        {
            var type = typeof(TStruct);

            if (__serializers.TryGetValue(type, out var serializer))
            {
                // The as cast would return null on a type mismatch, but Register's constraint
                // stores only ISerializer<TStruct> under typeof(TStruct).
                return serializer as ISerializer<TStruct>;
            }

            throw new ArgumentException($"No stream serializer has been registered for {type.FullName}.");
        }
    }
}
