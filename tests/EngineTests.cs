/*
 * Checks that the engine's interface version starts with its name, and that the demo identity is a
 * two-certificate chain, the first issued by the second, with an RSA key.
 */
using Beldefen.Core;

namespace Beldefen.Tests;

public class EngineTests
{
    [Fact]
    public void InterfaceVersionIsTheEnginesText() =>
        Assert.StartsWith("Beldefen engine", SigningCore.InterfaceVersion);

    [Fact]
    public void DemoIdentityLoadsAChainOfTwoWithAnRsaKey()
    {
        var (chain, key) = DemoIdentity.Load();
        Assert.Equal(2, chain.Count);
        Assert.Contains("Demo", chain[0].Subject);
        Assert.Equal(chain[1].Subject, chain[0].Issuer);
        Assert.IsAssignableFrom<System.Security.Cryptography.RSA>(key);
    }
}
