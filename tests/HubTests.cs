/// <summary>
/// Checks that OnetoMany relays a sender name and text as broadcastMessage to each connected
/// client, the sender included.
/// </summary>
public class HubTests
{
    [Fact]
    public async Task OnetoMany_reaches_every_client()
    {
        using HubClient ann = await HubClient.Connect();
        using HubClient ben = await HubClient.Connect();
        await ann.Hub.Invoke("OnetoMany", "ann", "hi");
        foreach (HubClient client in new[] { ann, ben })
        {
            await client.WaitFor("broadcastMessage", a => (string)a[0] == "ann" && (string)a[1] == "hi");
        }
    }
}
