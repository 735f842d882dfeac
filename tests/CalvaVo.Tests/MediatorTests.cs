/*
 * Checks how Mediator.Notify hands its arguments to a registered handler: no arguments or a lone
 * null arrive as null, one argument arrives as itself, and two or more arrive as an object array.
 * After Unregister the handler receives nothing.
 */
using CalvaVo;
using Xunit;

namespace CalvaVo.Tests;

public class MediatorTests
{
    [Fact]
    public void PayloadIsNullOneArgumentOrTheArray()
    {
        var seen = new List<object>();
        // The same delegate instance is kept so that Unregister can match it.
        Action<object> handler = seen.Add;
        Mediator.Instance.Register("MediatorTests.Payload", handler);

        Mediator.Instance.Notify("MediatorTests.Payload");
        Mediator.Instance.Notify("MediatorTests.Payload", null);
        Mediator.Instance.Notify("MediatorTests.Payload", true);
        Mediator.Instance.Notify("MediatorTests.Payload", "a", 2);

        Assert.Null(seen[0]);
        Assert.Null(seen[1]);
        Assert.Equal(true, seen[2]);
        Assert.Equal(new object[] { "a", 2 }, Assert.IsType<object[]>(seen[3]));

        Mediator.Instance.Unregister("MediatorTests.Payload", handler);
        Mediator.Instance.Notify("MediatorTests.Payload", 1);
        Assert.Equal(4, seen.Count);
    }
}
