/*
 * Base class that gives entities identity by Id. Two instances are equal when their runtime types
 * match exactly and their Id values compare equal under the default comparer, and the hash code is
 * derived from Id alone.
 */
namespace Extractor.Core.Domain;

public abstract class Entity<TKey>
{
    public virtual TKey Id { get; set; }

    protected bool Equals(Entity<TKey> other)
    {
        return EqualityComparer<TKey>.Default.Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // An instance of a derived type never equals a base-typed instance with the same Id,
        // because the exact runtime types must match.
        return obj.GetType() == GetType() && Equals((Entity<TKey>)obj);
    }

    public override int GetHashCode()
    {
        return EqualityComparer<TKey>.Default.GetHashCode(Id);
    }

    public override string ToString()
    {
        return $"Id: {Id}";
    }

    public virtual bool IsValid()
    {
        return true;
    }
}
