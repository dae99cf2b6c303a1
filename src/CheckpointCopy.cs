/*
 * Deep-copies a checkpoint object graph by runtime type: leaf values are returned as they are,
 * some string-keyed dictionaries and string or long sets are copied shallowly, other collections
 * are rebuilt element by element, and reference types of this namespace go through a cached
 * compiled copier that calls back into Copy for each reference field. An identity-keyed map, fresh
 * for each Capture, gets each clone before its children are copied, so shared and cyclic
 * references stay shared and cyclic in the copy.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace VikingStoryteller;

// Runtime checkpoint snapshot. Deep-copies the DTO state reachable from a checkpoint, compiling one copier per DTO type.
public static class CheckpointCopy
{
    /// <summary>
    /// Compares by identity and ignores any Equals or GetHashCode override, so two equal but
    /// distinct objects get separate clones.
    /// </summary>
    private sealed class References : IEqualityComparer<object>
    {
        public bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
    private static readonly Dictionary<Type, Func<object, Dictionary<object, object>, object>> copiers = new();

    /// <summary>
    /// Each call starts an empty map, so sharing is preserved only within one captured graph.
    /// </summary>
    public static T Capture<T>(T value) => (T)Copy(value, new(new References()));

    private static object Copy(object value, Dictionary<object, object> seen)
    {
        if (value == null) return null;
        Type type = value.GetType();
        // Any other struct falls through to the namespace check below and is rejected.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeSpan))
            return value;
        if (seen.TryGetValue(value, out object cloned))
            return cloned;
        // Containers of immutable values are copied shallowly.
        if (type == typeof(Dictionary<string, string>)) return CopyIndex((Dictionary<string, string>)value, seen);
        if (type == typeof(Dictionary<string, double>)) return CopyIndex((Dictionary<string, double>)value, seen);
        if (type == typeof(Dictionary<string, long>)) return CopyIndex((Dictionary<string, long>)value, seen);
        if (type == typeof(Dictionary<string, int>)) return CopyIndex((Dictionary<string, int>)value, seen);
        if (type == typeof(HashSet<string>)) { HashSet<string> source = (HashSet<string>)value; HashSet<string> clone = new(source, source.Comparer); seen[value] = clone; return clone; }
        if (type == typeof(HashSet<long>)) { HashSet<long> source = (HashSet<long>)value; HashSet<long> clone = new(source, source.Comparer); seen[value] = clone; return clone; }
        if (value is Array array)
        {
            if (array.Rank != 1) throw new NotSupportedException("Multidimensional checkpoint array");
            Array clone = Array.CreateInstance(type.GetElementType(), array.Length);
            // Registering the clone before copying elements lets an element that points back to
            // the array receive the clone.
            seen[value] = clone;
            for (int i = 0; i < array.Length; i++) clone.SetValue(Copy(array.GetValue(i), seen), i);
            return clone;
        }
        if (value is IDictionary dictionary)
        {
            // Requires a public parameterless constructor, and the clone does not take over a
            // custom comparer of the source.
            IDictionary clone = (IDictionary)Activator.CreateInstance(type);
            seen[value] = clone;
            foreach (DictionaryEntry pair in dictionary) clone.Add(Copy(pair.Key, seen), Copy(pair.Value, seen));
            return clone;
        }
        if (value is IList list)
        {
            IList clone = (IList)Activator.CreateInstance(type);
            seen[value] = clone;
            foreach (object item in list) clone.Add(Copy(item, seen));
            return clone;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
        {
            object clone = Activator.CreateInstance(type);
            seen[value] = clone;
            MethodInfo add = type.GetMethod("Add");
            foreach (object item in (IEnumerable)value) add.Invoke(clone, new[] { Copy(item, seen) });
            return clone;
        }
        // The namespace must match exactly, so types in child namespaces are refused as well.
        if (type.Assembly != typeof(CheckpointCopy).Assembly || type.Namespace != "VikingStoryteller" || type.IsValueType)
            throw new NotSupportedException("Non-DTO checkpoint type: " + type.FullName);
        if (!copiers.TryGetValue(type, out Func<object, Dictionary<object, object>, object> copier))
        {
            copier = BuildCopier(type);
            copiers[type] = copier;
        }
        return copier(value, seen);
    }
    private static object CopyIndex<T>(Dictionary<string, T> value, Dictionary<object, object> seen)
    {
        Dictionary<string, T> clone = new(value, value.Comparer);
        seen[value] = clone;
        return clone;
    }
    private static Func<object, Dictionary<object, object>, object> BuildCopier(Type type)
    {
        // State must live only in public instance fields; any public instance property or
        // non-public instance field rejects the type.
        if (type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Length != 0 || type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Any(f => !f.IsStatic))
            throw new NotSupportedException("Checkpoint DTO must expose its state as public fields: " + type.FullName);
        ParameterExpression source = Expression.Parameter(typeof(object), "source");
        ParameterExpression seen = Expression.Parameter(typeof(Dictionary<object, object>), "seen");
        ParameterExpression clone = Expression.Variable(type, "clone");
        List<Expression> statements = new();
        // MemberwiseClone already copies every field, so value-type and string fields need no
        // further step.
        statements.Add(Expression.Assign(clone, Expression.Convert(Expression.Call(source, typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)), type)));
        // Adding before the field loop lets a field that refers back to the source, directly or
        // through a cycle, get this clone; Copy checks the map first, so the key is not yet
        // present.
        statements.Add(Expression.Call(seen, typeof(Dictionary<object, object>).GetMethod("Add"), source, Expression.Convert(clone, typeof(object))));
        foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (field.FieldType.IsValueType || field.FieldType == typeof(string)) continue;
            MemberExpression access = Expression.Field(clone, field);
            // Example: fields a and b holding one list: a copies it and registers it, b finds it
            // in the map, and both clone fields share one new list.
            statements.Add(Expression.Assign(access, Expression.Convert(Expression.Call(typeof(CheckpointCopy).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Static), Expression.Convert(access, typeof(object)), seen), field.FieldType)));
        }
        statements.Add(Expression.Convert(clone, typeof(object)));
        return Expression.Lambda<Func<object, Dictionary<object, object>, object>>(Expression.Block(new[] { clone }, statements), source, seen).Compile();
    }
}
