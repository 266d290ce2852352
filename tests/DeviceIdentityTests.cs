using remote_agent_session;
using Xunit;

namespace Agent.Tests;

public sealed class DeviceIdentityTests
{
    [Fact]
    public void ConfiguredValuesWinOtherwiseIdIsStableHash()
    {
        Assert.Equal("kasa-1", DeviceIdentity.ResolveId("kasa-1"));
        Assert.Equal("Kasa", DeviceIdentity.ResolveName("Kasa"));
        // A blank name falls back to the machine name. A null or empty id gives the same "pc-"
        // hash both times.
        Assert.Equal(Environment.MachineName, DeviceIdentity.ResolveName(" "));

        var id = DeviceIdentity.ResolveId(null);
        Assert.Matches("^pc-[0-9a-f]{12}$", id);
        Assert.Equal(id, DeviceIdentity.ResolveId(""));
    }
}
