/*
 * Wraps an array with element-by-element value equality and hashing, so two models built from the
 * same lists compare equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BuildingBlocks.Grpcs.Tools;

internal readonly struct EquatableArray<T> : IEquatable<EquatableArray<T>>, IReadOnlyList<T>
    where T : IEquatable<T>
{
    private readonly T[] _array;

    /// <summary>
    /// A null array is replaced by an empty array, so Count and enumeration see zero items.
    /// </summary>
    public EquatableArray(T[] array) => _array = array ?? Array.Empty<T>();

    public static EquatableArray<T> Empty => new EquatableArray<T>(Array.Empty<T>());
    public int Count => _array.Length;
    public T this[int index] => _array[index];

    /// <summary>
    /// Equality depends on order, so [a, b] and [b, a] are unequal; Transform sorts methods by name
    /// to keep that order stable.
    /// </summary>
    public bool Equals(EquatableArray<T> other)
    {
        if (_array.Length != other._array.Length) return false;
        for (int i = 0; i < _array.Length; i++)
        {
            if (!_array[i].Equals(other._array[i])) return false;
        }
        return true;
    }

    public override bool Equals(object obj) => obj is EquatableArray<T> other && Equals(other);

    public override int GetHashCode()
    {
        // For example, two items hashing to 1 and 2 give (17*31+1)*31+2 = 16370.
        int hash = 17;
        foreach (var item in _array)
        {
            hash = hash * 31 + item.GetHashCode();
        }
        return hash;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_array).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
