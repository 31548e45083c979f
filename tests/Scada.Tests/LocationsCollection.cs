using Xunit;

namespace Scada.Tests
{
    /// <summary>
    /// 用Locations的测试共用一个LocationsFixture
    /// </summary>
    [CollectionDefinition("Locations")]
    public class LocationsCollection : ICollectionFixture<LocationsFixture>
    {
    }
}
