/*
 * Grouping keys made of several values. Two keys are equal when every part is equal by the
 * part type's default comparer, so GroupBy puts rows with the same parts into one group.
 */
namespace ApartmentBuckets;

using System.Collections.Generic;

internal sealed class CompositeKey<T1, T2>
{
    private readonly T1 first;
    private readonly T2 second;

    public CompositeKey(T1 first, T2 second)
    {
        this.first = first;
        this.second = second;
    }

    public T1 First() => first;

    public T2 Second() => second;

    /// <summary>
    /// Equality needs the same closed generic type, so keys with different type arguments never
    /// match, and a null argument gives false.
    /// </summary>
    public override bool Equals(object obj) => obj is CompositeKey<T1, T2> other
        && EqualityComparer<T1>.Default.Equals(first, other.first)
        && EqualityComparer<T2>.Default.Equals(second, other.second);

    /// <summary>
    /// The first part's hash is multiplied by 397 before the second is XOR-ed in, so keys with
    /// swapped parts usually hash differently. Equal keys always hash equally because both methods
    /// use the same default comparers.
    /// </summary>
    public override int GetHashCode() => (EqualityComparer<T1>.Default.GetHashCode(first) * 397) ^ EqualityComparer<T2>.Default.GetHashCode(second);
}

internal sealed class CompositeKey<T1, T2, T3, T4>
{
    private readonly T1 first;
    private readonly T2 second;
    private readonly T3 third;
    private readonly T4 fourth;

    public CompositeKey(T1 first, T2 second, T3 third, T4 fourth)
    {
        this.first = first;
        this.second = second;
        this.third = third;
        this.fourth = fourth;
    }

    public T1 First() => first;

    /// <summary>
    /// Only the first and fourth parts have accessors; the second and third count only in Equals
    /// and GetHashCode.
    /// </summary>
    public T4 Fourth() => fourth;

    public override bool Equals(object obj) => obj is CompositeKey<T1, T2, T3, T4> other
        && EqualityComparer<T1>.Default.Equals(first, other.first)
        && EqualityComparer<T2>.Default.Equals(second, other.second)
        && EqualityComparer<T3>.Default.Equals(third, other.third)
        && EqualityComparer<T4>.Default.Equals(fourth, other.fourth);

    /// <summary>
    /// Each step computes hash * 397, then XORs in the next part, because * binds tighter than ^;
    /// parts are folded in declaration order.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = EqualityComparer<T1>.Default.GetHashCode(first);
        hash = hash * 397 ^ EqualityComparer<T2>.Default.GetHashCode(second);
        hash = hash * 397 ^ EqualityComparer<T3>.Default.GetHashCode(third);
        return hash * 397 ^ EqualityComparer<T4>.Default.GetHashCode(fourth);
    }
}
