using SOLROREL.Network;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLROREL.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void LoginMsgComesBackWhole()
        {
            NetworkWriter writer = new NetworkWriter();
            new LoginMsg { account = "p1" }.Serialize(writer);
            Assert.Equal("p1", new NetworkReader(writer.ToArray()).ReadMessage<LoginMsg>().account);
        }
    }
}
