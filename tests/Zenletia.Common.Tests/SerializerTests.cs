/*
 * Checks that a binary round trip rebuilds a dictionary graph whose strings, shared list and
 * spacing value come back, with one list object kept for two keys.
 */
using System.ComponentModel.Composition.Hosting;
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Tests;

public class SerializerTests
{
    [Fact]
    public void Serializer_round_trips_a_graph_and_keeps_shared_references()
    {
        // The catalog holds the assembly of Serializer, so the serializer delegates exported there
        // are found.
        var serializer = new Serializer(new CompositionContainer(new AssemblyCatalog(typeof(Serializer).Assembly)));
        var shared = new List<string> { "x", "y" };
        var graph = new Dictionary<string, object>
        {
            ["first"] = shared,
            ["second"] = shared,
            ["text"] = "plain",
            ["spacing"] = HSpacing.Create(2),
        };

        using var stream = new MemoryStream();
        Assert.True(serializer.Serialize(graph, stream, default, null, null));
        // The stream is rewound, or reading would start at its end.
        stream.Position = 0;
        var copy = (Dictionary<string, object>)serializer.Deserialize(stream, default, null, null);

        Assert.Equal(new[] { "x", "y" }, (List<string>)copy["first"]);
        // Same object, not two equal copies: a shared reference must stay shared.
        Assert.Same(copy["first"], copy["second"]);
        Assert.Equal("plain", copy["text"]);
        // The spacing value is compared through its text.
        Assert.Equal(graph["spacing"].ToString(), copy["spacing"].ToString());
    }
}
