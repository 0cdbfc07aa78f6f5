/*
 * Collects comments to attach to tokens, keyed by a shared first-position key or by token text,
 * and hands them out as atom comment content. Each key maps to a list of four-sequence groups:
 * above, left, right and below. The token-text Add appends a group, the other Add replaces the
 * single first-position group, and GetComments takes the oldest group for a text and merges the
 * first-position group in front of it. ObjWithComments pairs any value with such a collection.
 */
namespace Zenletia.Common.AST;

using Miberia.Common.Collections;

public struct Comments
{
    /// <summary>
    /// A fresh empty array is a key that no token string can equal under the reference comparison
    /// the dictionary uses.
    /// </summary>
    internal static object FirstKey = new byte[0];

    /// <summary>
    /// This reference is the struct's only state, so copies taken after it is created share and
    /// consume the same entries. It stays null until an Add has something to store.
    /// </summary>
    Dictionary<object, ArrayList<Sequence<IComment>>> comments;

    public Comments Add(Sequence<IComment>? above = null, Sequence<IComment>? left = null, Sequence<IComment>? right = null, Sequence<IComment>? below = null)
    {
        if ((above != null && !above.IsEmpty) || (left != null && !left.IsEmpty) || (right != null && !right.IsEmpty) || (below != null && !below.IsEmpty))
        {
            if (comments == null)
                comments = Create();
            // Assigning through the indexer replaces any earlier first-position group instead of
            // adding another.
            comments[FirstKey] = new ArrayList<Sequence<IComment>> { above, left, right, below };
        }

        return this;
    }

    public Comments Add(string tokenText, Sequence<IComment>? above = null, Sequence<IComment>? left = null, Sequence<IComment>? right = null, Sequence<IComment>? below = null)
    {
        if (!string.IsNullOrEmpty(tokenText)
            && ((above != null && !above.IsEmpty) || (left != null && !left.IsEmpty) || (right != null && !right.IsEmpty) || (below != null && !below.IsEmpty)))
        {
            ArrayList<Sequence<IComment>> list;
            // A repeated token gets its new group appended after the earlier ones, and the groups
            // are handed out oldest first.
            if (comments != null && comments.TryGetValue(tokenText, out list))
            {
                list.Add(above);
                list.Add(VerifyLeftComments(left));
                list.Add(right);
                list.Add(below);
            }
            else
            {
                if (comments == null)
                    comments = Create();
                comments.Add(tokenText, new ArrayList<Sequence<IComment>> { above, VerifyLeftComments(left), right, below });
            }
        }

        return this;
    }

    private static Dictionary<object, ArrayList<Sequence<IComment>>> Create()
    {
        return new Dictionary<object, ArrayList<Sequence<IComment>>>(InstanceEqualityComparer.Singleton);
    }

    static Sequence<IComment>? VerifyLeftComments(Sequence<IComment>? left)
    {
        // Any line comment in the left sequence throws InvalidOperationException.
        if (left != null)
        {
            for (int i = 0, n = left.Count; i < n; i++)
                if (left[i].IsLineComment)
                    throw new InvalidOperationException("Line comments cannot be on the left side of a meaningful token");
        }
        return left;
    }

    internal IAtomContent? GetComments(string text)
    {
        // Every call also takes the first-position group, so that group goes to the first text
        // requested after it was added. With no entries left, the result is null.
        if (comments != null && comments.Count > 0)
        {
            Sequence<IComment>? aboveFirst, leftFirst, rightFirst, belowFirst;
            GetComments(FirstKey, out aboveFirst, out leftFirst, out rightFirst, out belowFirst);

            Sequence<IComment>? aboveText, leftText, rightText, belowText;
            GetComments(text, out aboveText, out leftText, out rightText, out belowText);

            return Atom.CreateAtomComments(text, Concat(aboveFirst, aboveText), Concat(leftFirst, leftText), Concat(rightFirst, rightText), Concat(belowFirst, belowText));
        }
        else
        {
            return null;
        }
    }

    void GetComments(object key, out Sequence<IComment>? above, out Sequence<IComment>? left, out Sequence<IComment>? right, out Sequence<IComment>? below)
    {
        ArrayList<Sequence<IComment>> list;
        if (comments.TryGetValue(key, out list))
        {
            above = list[0];
            left = list[1];
            right = list[2];
            below = list[3];
            // The oldest group of four is removed, and the key is dropped once its list is empty.
            // Example: a token added twice holds eight items; the first lookup returns the first
            // group, and the second returns the other group and removes the key.
            list.RemoveRange(0, 4);
            if (list.Count == 0)
                comments.Remove(key);
        }
        else
        {
            above = left = right = below = null;
        }
    }

    static Sequence<IComment>? Concat(Sequence<IComment>? cmt1, Sequence<IComment>? cmt2)
    {
        // A null or empty side returns the other sequence as is. Only when both have items is a
        // new sequence built, with cmt1's items first.
        if (cmt1 == null || cmt1.IsEmpty)
            return cmt2;
        else if (cmt2 == null || cmt2.IsEmpty)
            return cmt1;
        else
        {
            var builder = cmt1.ToBuilder();
            builder.Add(cmt2);
            return builder.Build();
        }
    }
}

public static class CommentsExt
{
    public static ObjWithComments<TObj> WithComments<TObj>(this TObj obj, Comments comments) => new(obj, comments);
}

public struct ObjWithComments<TObj> 
{
    public readonly TObj Object;
    public readonly Comments Comments;

    internal ObjWithComments(TObj o, Comments comments)
    {
        Object = o;
        Comments = comments;
    }

    /// <summary>
    /// A bare value converts with default Comments, whose null dictionary makes GetComments return
    /// null.
    /// </summary>
    public static implicit operator ObjWithComments<TObj>(TObj obj) => new(obj, default);

    public static implicit operator TObj(ObjWithComments<TObj> objectWithComments) => objectWithComments.Object;
}

sealed class InstanceEqualityComparer : EqualityComparer<object>
{
    InstanceEqualityComparer() { }

    /// <summary>
    /// With both parameters typed as object, == compares references, so equal strings held in
    /// different instances are different keys.
    /// </summary>
    public override bool Equals(object x, object y)
    {
        return (x == y);
    }

    public override int GetHashCode(object obj)
    {
        return (obj == null ? 0 : obj.GetHashCode());
    }

    internal static readonly InstanceEqualityComparer Singleton = new InstanceEqualityComparer();
}
