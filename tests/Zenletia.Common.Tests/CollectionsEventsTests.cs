/*
 * Tests EventAggregator routing by target and contract, with publishers kept across subscription
 * changes, and the ArrayList, MultiMap and Storage collections, including ArrayList's stack mode.
 * The EventDefinition on Ping ties the event to Sender targets.
 */
using Miberia.Common.Collections;
using Miberia.Common.Events;

namespace Zenletia.Common.Tests;

public class CollectionsEventsTests
{
    public class Sender { }

    /// <summary>
    /// Ties Ping to Sender targets; publishing for an object of another type throws, as the last
    /// assert of the first test shows.
    /// </summary>
    [EventDefinition(typeof(Sender))]
    public delegate void Ping(Sender sender, int value);

    [Fact]
    public void EventAggregator_delivers_to_the_subscriber_of_the_target_and_contract()
    {
        var events = new EventAggregator();
        Sender a = new(), b = new();
        var got = new List<int>();
        // Subscribes only for target a and contract "c"; the token is what Unsubscribe takes back.
        var token = events.Subscribe<Ping>((s, v) => got.Add(v), a, new[] { "c" });
        // Publish returns a publisher whose Handler may be null, which is why every invoke uses ?.
        var toA = events.Publish<Ping>(a, "c");

        toA.Handler?.Invoke(a, 1);
        events.Publish<Ping>(b, "c").Handler?.Invoke(b, 2);
        events.Publish<Ping>(a, "other").Handler?.Invoke(a, 3);
        events.Unsubscribe(token);
        toA.Handler?.Invoke(a, 4);
        events.Publish<Ping>(a, "c").Handler?.Invoke(a, 5);

        // Only 1 arrives: 2 goes to target b, 3 to contract "other", and after Unsubscribe neither
        // the kept publisher nor a new one reaches the handler.
        Assert.Equal(new[] { 1 }, got);
        Assert.Throws<InvalidOperationException>(() => events.Publish<Ping>(new object(), "c"));
    }

    [Fact]
    public void EventAggregator_delivers_through_a_kept_publisher_to_a_subscriber_after_the_last_one_left()
    {
        var events = new EventAggregator();
        Sender a = new();
        var got = new List<int>();
        // The publisher is taken before anyone subscribes. After the first subscriber leaves and
        // another joins, it still reaches the newcomer, and the removed negating handler gets
        // nothing.
        var toA = events.Publish<Ping>(a);
        events.Unsubscribe(events.Subscribe<Ping>((s, v) => got.Add(-v), a));
        events.Subscribe<Ping>((s, v) => got.Add(v), a);

        toA.Handler?.Invoke(a, 1);

        Assert.Equal(new[] { 1 }, got);
    }

    [Fact]
    public void ArrayList_MultiMap_and_Storage_keep_their_items()
    {
        var list = new ArrayList<int> { 1, 2, 4 };
        list.Insert(2, 3);
        list.RemoveAt(0);
        // GetRef returns a reference to the slot, so the assignment writes into the list.
        list.GetRef(0) = 20;
        Assert.Equal(new[] { 20, 3, 4 }, list.ToArray());
        // True puts the list in stack mode, so Pop returns the last pushed item, b.
        var stack = new ArrayList<string>(true);
        stack.Push("a");
        stack.Push("b");
        stack.Pop(out var top);
        Assert.Equal(("b", "a"), (top, stack.Peek()));

        var map = new MultiMap<string, int> { { "k", 1 }, { "k", 2 }, { "j", 3 } };
        Assert.True(map.TryGetValue("k", out IEnumerable<int> values));
        Assert.Equal(new[] { 1, 2 }, values);
        // RemoveFirst drops only the first value of "k", leaving 2.
        Assert.True(map.RemoveFirst("k"));
        Assert.Equal(new[] { 2 }, map.TryGetValue("k", out IEnumerable<int> rest) ? rest : null);
        Assert.True(map.Remove("j"));
        Assert.False(map.ContainsKey("j"));

        var storage = new Storage<string>();
        uint x = storage.Save("x"), y = storage.Save("y");
        // The released handle of x is reused by the next Save, so z equals x.
        storage.Release(x);
        var z = storage.Save("z");
        storage.GetRef(y) += "!";
        Assert.Equal((x, "z", "y!"), (z, storage.Get(z), storage.Get(y)));
    }

    [Fact]
    public void ArrayList_in_stack_mode_counts_indexes_from_the_top()
    {
        static IEnumerable<string> XY() { yield return "x"; yield return "y"; }
        var stack = new ArrayList<string>(true);
        stack.Push("a");
        stack.Push("b");
        stack.Push("c");
        // Indexes count from the top. After pushing a, b, c the order is c b a; inserting at 0
        // gives d c b a. RemoveRange(1, 2) leaves d a, and InsertRange(1) gives d x y a.
        stack.Insert(0, "d");
        stack.RemoveRange(1, 2);
        stack.InsertRange(1, XY());
        Assert.Equal(new[] { "d", "x", "y", "a" }, stack);
        // FindIndex from 0 first meets d at 0, and FindLastIndex searching back from 3 meets y at
        // 2.
        Assert.Equal((0, 2), (stack.FindIndex(0, 4, s => s != "a"), stack.FindLastIndex(3, 4, s => s != "a")));
    }
}
