public class GetIPAddress
{
}
