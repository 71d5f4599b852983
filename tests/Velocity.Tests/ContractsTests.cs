using Weltalio.Drive.Contracts;

namespace Velocity.Tests;

public class ContractsTests
{
    [Fact]
    public void Placeholder_builds() => Assert.True(true);
}
