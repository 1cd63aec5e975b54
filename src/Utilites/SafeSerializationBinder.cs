/*
 * Restricts BinaryFormatter to a whitelist: BindToType resolves each type name from the stream and
 * throws SerializationException, before anything is created, unless IsAllowed accepts it. Arrays
 * are judged by their element type and generics by their definition and every argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// Допускает при десериализации (BinaryFormatter) только типы данных этой библиотеки, простые типы .NET,
    /// их массивы, списки и словари, и перечисленные типы: объекты других типов не создаются.
    /// </summary>
    internal sealed class SafeSerializationBinder : SerializationBinder
    {
        /// <summary>
        /// Extra types accepted by exact match; none when the constructor gets no arguments.
        /// </summary>
        private readonly Type[] _allowed;

        public SafeSerializationBinder(params Type[] allowed)
        {
            _allowed = allowed;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // throwOnError is false, so a name that cannot be resolved yields null and ends in the
            // same rejection.
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type == null || !IsAllowed(type))
            {
                throw new SerializationException("Тип '" + typeName + "' не допускается при десериализации ...");
            }
            return type;
        }

        private bool IsAllowed(Type type)
        {
            if (type.IsArray)
            {
                return IsAllowed(type.GetElementType());
            }
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                // Dictionary streams its comparer, so the comparer generics from the core library
                // must pass too.
                bool collection = definition == typeof(List<>) || definition == typeof(Dictionary<,>) || definition == typeof(KeyValuePair<,>)
                    || (definition.Assembly == typeof(object).Assembly && definition.Name.EndsWith("EqualityComparer`1"));
                return collection && type.GetGenericArguments().All(IsAllowed);
            }
            // For example System.Version fails every test here and is refused unless passed to the
            // constructor.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(TimeSpan) || type == typeof(Guid) || type.Assembly == typeof(SafeSerializationBinder).Assembly || _allowed.Contains(type);
        }
    }
}
